-- The CRM's database for Microsoft SQL Server: tables and stored procedures, worked out from the
-- statements in site/. Loaded with demo.sql into both databases (ConnectionString, ConnectionString1).
CREATE TABLE Company_Setup (Company_Id INT PRIMARY KEY, Company_Name VARCHAR(100), Company_Logo VARCHAR(200),
  SW_Modules VARCHAR(200), Max_Agent VARCHAR(200), AMC_Date DATETIME, TMS_IP VARCHAR(50),
  Admin_Multi_Login BIT DEFAULT 0, User_Multi_Login BIT DEFAULT 0, Authenticate_with_active_directory BIT DEFAULT 0,
  Domain_Controller_Name VARCHAR(100), Domain_Server_IP VARCHAR(50), Domain_Server_User_Name VARCHAR(100),
  Domain_Server_User_Password VARCHAR(50), App_user VARCHAR(30), App_agent VARCHAR(30), Software_Status VARCHAR(30),
  channel VARCHAR(30), App_Auto_logout BIT DEFAULT 0, Admin_Reset_Pwd BIT DEFAULT 0, Admin_Reset_Pwd_Days INT DEFAULT 15,
  Agent_Change_Pwd BIT DEFAULT 0, Agent_Reset_Pwd BIT DEFAULT 0, Agent_Reset_Pwd_Days INT DEFAULT 15,
  Is_Previous_Pwd_Admin BIT DEFAULT 0, Is_Previous_Pwd_Agent BIT DEFAULT 0)
GO
CREATE TABLE Process (Pid INT PRIMARY KEY, Process_Name VARCHAR(100), Process_Code VARCHAR(20), Process_Status BIT DEFAULT 1,
  IsBackend BIT DEFAULT 0, Use_Easygo BIT DEFAULT 0, IsMulti_ACD_Login BIT DEFAULT 0, Callback_AgentMapping BIT DEFAULT 0,
  Callback_FromAnyCampaign BIT DEFAULT 0, Duplicate_No_In_Process BIT DEFAULT 0, No_Callback_On_Manual BIT DEFAULT 0,
  Call_back_Interval_Time INT DEFAULT 60, Allow_Callback_Reshedule BIT DEFAULT 0)
GO
CREATE TABLE Campaign_Master (Campaign_Id INT PRIMARY KEY, Campaign_Name VARCHAR(100), Process_Id INT, Status BIT DEFAULT 1,
  Type VARCHAR(20), StartDate DATETIME, EndDate DATETIME, Default_Campaign BIT DEFAULT 0, ACD_Code VARCHAR(20),
  From_Hrs VARCHAR(8), To_Hrs VARCHAR(8))
GO
CREATE TABLE Admin_Extention_Master (Extention_No VARCHAR(20) PRIMARY KEY, Computer_Name VARCHAR(50), Pid INT DEFAULT 0,
  No_CRM BIT DEFAULT 0, Agent_Name VARCHAR(50), Campaign_Id INT, TL_Name VARCHAR(50), Caller_Id VARCHAR(20),
  Called_No VARCHAR(20), API_No VARCHAR(20), Log_In_Time DATETIME, Last_Time DATETIME, State_Time DATETIME,
  State VARCHAR(30), CRM_State VARCHAR(30), PBX_Login BIT DEFAULT 0, SrNo INT DEFAULT 0, Manual_On BIT DEFAULT 0,
  Take_Next_Call BIT DEFAULT 0, Stop_Call_Back BIT DEFAULT 0, Break_Id INT, Break_Name VARCHAR(50),
  Connection_Id VARCHAR(100), Admin_notification VARCHAR(500), notification_Sender VARCHAR(50), crm_unique_id_ext VARCHAR(50))
GO
CREATE TABLE Extension_Process (Id INT IDENTITY(1,1) PRIMARY KEY, Extension_No VARCHAR(20), Process_Id INT)
GO
CREATE TABLE Extention_ACD (Id INT IDENTITY(1,1) PRIMARY KEY, Extention_No VARCHAR(20), Campaign_Id INT, ACD_Code VARCHAR(20),
  Pause_extention BIT DEFAULT 0)
GO
CREATE TABLE Admin_Agent_Master (Agent_Name VARCHAR(50) PRIMARY KEY, Agent_Pwd VARCHAR(64), Pid INT DEFAULT 0, Campaign_Id INT,
  ExtentionNo VARCHAR(20), Team_Leader_Id INT, Disable BIT DEFAULT 0, Pwd_Change_On DATETIME)
GO
CREATE TABLE Admin_Agent_Campaign (Id INT IDENTITY(1,1) PRIMARY KEY, Agent_Name VARCHAR(50), Campaign_Id INT)
GO
CREATE TABLE Agent_Campaign_Skill_Level (Id INT IDENTITY(1,1) PRIMARY KEY, Agent_Name VARCHAR(50), Campaign_Id INT,
  Incoming_Calls INT DEFAULT 0, Call_limit INT DEFAULT 0)
GO
CREATE TABLE Agent_Break_Master (Break_Id INT PRIMARY KEY, Break_Name VARCHAR(50), Break_Time INT)
GO
CREATE TABLE User_Master (User_Id INT PRIMARY KEY, User_Name VARCHAR(50), User_Pwd VARCHAR(64), User_Group_Id INT,
  IsTeamLeader BIT DEFAULT 0, User_Login_IP VARCHAR(100), Disable BIT DEFAULT 0, Pwd_Change_On DATETIME)
GO
CREATE TABLE User_Mastre_Group_Rights (Group_Id INT PRIMARY KEY, Group_Name VARCHAR(50))
GO
CREATE TABLE Process_Rights_Group_Rights (Id INT IDENTITY(1,1) PRIMARY KEY, Group_Id INT, Process_Id INT, View_Process BIT)
GO
CREATE TABLE Process_Rights (Id INT IDENTITY(1,1) PRIMARY KEY, User_Id INT, Process_Id INT, View_Process BIT)
GO
CREATE TABLE Campaign_Rights (Id INT IDENTITY(1,1) PRIMARY KEY, User_Id INT, Campaign_Id INT, View_Campaign BIT)
GO
CREATE TABLE Branch_User (Id INT IDENTITY(1,1) PRIMARY KEY, Branch_Id INT, User_Id INT)
GO
CREATE TABLE User_Log (Log_Id INT IDENTITY(1,1) PRIMARY KEY, User_Id INT, Log_Date DATETIME, Log_Desc VARCHAR(200), UserIp VARCHAR(50))
GO
-- Login inserts its rows by position: (date, login, old password hash).
CREATE TABLE Password_Log (Change_Date DATETIME, Login_Id VARCHAR(50), Password VARCHAR(64))
GO
CREATE TABLE Briefing_Agent (Id INT IDENTITY(1,1) PRIMARY KEY, Member_Type VARCHAR(20), Member_Name VARCHAR(50), Briefing_Id INT,
  Pid INT, Added_On DATETIME DEFAULT GETDATE())
GO
CREATE TABLE QA_AgentDetails (QA_Id INT IDENTITY(1,1) PRIMARY KEY, Process_Id INT, Agent_Name VARCHAR(50), TL_Name VARCHAR(50),
  Auditor_Name VARCHAR(50), Audit_Date DATETIME, SrNo INT, Phone_No VARCHAR(20), Score DECIMAL(5,2), Fatal BIT DEFAULT 0,
  FTR BIT DEFAULT 0, Sale_Status VARCHAR(20), Defect VARCHAR(100), Remarks VARCHAR(500))
GO
CREATE TABLE Process_1_Master (master_id INT IDENTITY(1,1) PRIMARY KEY, SAN_InsertDate DATETIME, SAN_FileName VARCHAR(100),
  Phone_No VARCHAR(20), SAN_DNC INT, USER_NAME VARCHAR(200), TITLE VARCHAR(500), DESCRIPTION VARCHAR(MAX),
  LEAP_AUTH_ID VARCHAR(100), GLUSR_USR_ID VARCHAR(100), S_Mobile VARCHAR(20), Secondary_Mobile VARCHAR(20),
  LEAD_TYPE VARCHAR(100), SKILL_GROUP VARCHAR(20))
GO
CREATE TABLE Campaign_1_Mapping (SrNo INT IDENTITY(1,1) PRIMARY KEY, Campaign_Id INT, Customer_Id INT, File_Id INT,
  Dialed BIT DEFAULT 0, No_Of_Attempts INT DEFAULT 0, Do_Not_Call BIT, Stop_Calling BIT, Call_Connected BIT, Unique_Id VARCHAR(50),
  Call_Again_PhoneNo VARCHAR(20), Call_Again_Time DATETIME, Call_Again_Type VARCHAR(50), Agent_Id VARCHAR(50), Map_To_Agent BIT)
GO
CREATE TABLE File_1_Master (File_Id INT IDENTITY(1,1) PRIMARY KEY, File_Name VARCHAR(100), Inserted_On DATETIME,
  IsActive BIT, Mark_For_Deletion BIT)
GO
CREATE TABLE INDIAMART_LOG (Log_Id INT IDENTITY(1,1) PRIMARY KEY, Log_Date DATETIME, LEAP_AUTH_ID VARCHAR(100),
  Response VARCHAR(MAX), Response_For VARCHAR(50))
GO
CREATE TABLE PhoneOn_SMS_Log (Log_Id INT IDENTITY(1,1) PRIMARY KEY, Log_Date DATETIME DEFAULT GETDATE(), Phone_No VARCHAR(20),
  Response VARCHAR(MAX))
GO

-- QA dashboard (dashboard.aspx): the agent's scores overall, this month, this week, and audited calls.
CREATE PROCEDURE GET_QA_DASHBOARD @Agent_Name VARCHAR(50) AS
BEGIN
  SELECT Agent_Name, COUNT(*) Audits, AVG(Score) Avg_Score, SUM(CASE WHEN Fatal = 1 THEN 1 ELSE 0 END) Fatal_Calls
  FROM QA_AgentDetails WHERE Agent_Name = @Agent_Name GROUP BY Agent_Name
END
GO
CREATE PROCEDURE get_QA_Dashboard_Month @Agent_Name VARCHAR(50) AS
BEGIN
  SELECT Agent_Name, COUNT(*) Audits, AVG(Score) Avg_Score, SUM(CASE WHEN Fatal = 1 THEN 1 ELSE 0 END) Fatal_Calls
  FROM QA_AgentDetails WHERE Agent_Name = @Agent_Name AND DATEDIFF(mm, Audit_Date, GETDATE()) = 0 GROUP BY Agent_Name
END
GO
CREATE PROCEDURE get_QA_Dashboard_week @Agent_Name VARCHAR(50) AS
BEGIN
  SELECT Agent_Name, COUNT(*) Audits, AVG(Score) Avg_Score, SUM(CASE WHEN Fatal = 1 THEN 1 ELSE 0 END) Fatal_Calls
  FROM QA_AgentDetails WHERE Agent_Name = @Agent_Name AND DATEDIFF(wk, Audit_Date, GETDATE()) = 0 GROUP BY Agent_Name
END
GO
CREATE PROCEDURE QA_AgentDashboard @Pid INT, @Agent_Name VARCHAR(50) AS
BEGIN
  SELECT SrNo, Phone_No, Audit_Date, Auditor_Name, Score, Remarks FROM QA_AgentDetails
  WHERE Process_Id = @Pid AND Agent_Name = @Agent_Name ORDER BY Audit_Date DESC
END
GO

-- QA reports (report.aspx FetchReport): team lead, agent, auditor, from, to, report type, process, user,
-- by position; an empty value means all. Dates are inclusive days.
CREATE PROCEDURE QA_AGENT_WISE_report @TL VARCHAR(50), @Agent VARCHAR(50), @QA VARCHAR(50), @From VARCHAR(30), @To VARCHAR(30),
  @Type VARCHAR(50), @Pid VARCHAR(10), @User VARCHAR(10) AS
BEGIN
  IF @From = '' SET @From = '1900-01-01'
  IF @To = '' SET @To = '2999-12-31'
  SELECT Agent_Name, COUNT(*) Audits, AVG(Score) Avg_Score, SUM(CASE WHEN Fatal = 1 THEN 1 ELSE 0 END) Fatal_Calls FROM QA_AgentDetails
  WHERE (@TL = '' OR TL_Name = @TL) AND (@Agent = '' OR Agent_Name = @Agent) AND (@QA = '' OR Auditor_Name = @QA)
    AND (@Pid = '' OR CONVERT(VARCHAR(10), Process_Id) = @Pid) AND Audit_Date >= CONVERT(DATETIME, @From) AND Audit_Date < DATEADD(dd, 1, CONVERT(DATETIME, @To))
  GROUP BY Agent_Name ORDER BY Agent_Name
END
GO
CREATE PROCEDURE QA_Defect_Analysis_report @TL VARCHAR(50), @Agent VARCHAR(50), @QA VARCHAR(50), @From VARCHAR(30), @To VARCHAR(30),
  @Type VARCHAR(50), @Pid VARCHAR(10), @User VARCHAR(10) AS
BEGIN
  IF @From = '' SET @From = '1900-01-01'
  IF @To = '' SET @To = '2999-12-31'
  SELECT Defect, COUNT(*) Defects, SUM(CASE WHEN Fatal = 1 THEN 1 ELSE 0 END) Fatal_Calls FROM QA_AgentDetails
  WHERE (@TL = '' OR TL_Name = @TL) AND (@Agent = '' OR Agent_Name = @Agent) AND (@QA = '' OR Auditor_Name = @QA)
    AND (@Pid = '' OR CONVERT(VARCHAR(10), Process_Id) = @Pid) AND Audit_Date >= CONVERT(DATETIME, @From) AND Audit_Date < DATEADD(dd, 1, CONVERT(DATETIME, @To))
    AND ISNULL(Defect, '') <> '' AND Defect <> 'None'
  GROUP BY Defect ORDER BY COUNT(*) DESC
END
GO
CREATE PROCEDURE QA_FTR_Status_Report @TL VARCHAR(50), @Agent VARCHAR(50), @QA VARCHAR(50), @From VARCHAR(30), @To VARCHAR(30),
  @Type VARCHAR(50), @Pid VARCHAR(10), @User VARCHAR(10) AS
BEGIN
  IF @From = '' SET @From = '1900-01-01'
  IF @To = '' SET @To = '2999-12-31'
  SELECT Agent_Name, COUNT(*) Audits, SUM(CASE WHEN FTR = 1 THEN 1 ELSE 0 END) FTR_Yes, SUM(CASE WHEN FTR = 1 THEN 0 ELSE 1 END) FTR_No,
    SUM(CASE WHEN FTR = 1 THEN 100.0 ELSE 0 END) / COUNT(*) FTR_Percent FROM QA_AgentDetails
  WHERE (@TL = '' OR TL_Name = @TL) AND (@Agent = '' OR Agent_Name = @Agent) AND (@QA = '' OR Auditor_Name = @QA)
    AND (@Pid = '' OR CONVERT(VARCHAR(10), Process_Id) = @Pid) AND Audit_Date >= CONVERT(DATETIME, @From) AND Audit_Date < DATEADD(dd, 1, CONVERT(DATETIME, @To))
  GROUP BY Agent_Name ORDER BY Agent_Name
END
GO
CREATE PROCEDURE QA_Team_Wise_Score_Report @TL VARCHAR(50), @Agent VARCHAR(50), @QA VARCHAR(50), @From VARCHAR(30), @To VARCHAR(30),
  @Type VARCHAR(50), @Pid VARCHAR(10), @User VARCHAR(10) AS
BEGIN
  IF @From = '' SET @From = '1900-01-01'
  IF @To = '' SET @To = '2999-12-31'
  SELECT TL_Name, Agent_Name, COUNT(*) Audits, AVG(Score) Avg_Score FROM QA_AgentDetails
  WHERE (@TL = '' OR TL_Name = @TL) AND (@Agent = '' OR Agent_Name = @Agent) AND (@QA = '' OR Auditor_Name = @QA)
    AND (@Pid = '' OR CONVERT(VARCHAR(10), Process_Id) = @Pid) AND Audit_Date >= CONVERT(DATETIME, @From) AND Audit_Date < DATEADD(dd, 1, CONVERT(DATETIME, @To))
  GROUP BY TL_Name, Agent_Name ORDER BY TL_Name, Agent_Name
END
GO
CREATE PROCEDURE QA_Sale_Wise_Report @TL VARCHAR(50), @Agent VARCHAR(50), @QA VARCHAR(50), @From VARCHAR(30), @To VARCHAR(30),
  @Type VARCHAR(50), @Pid VARCHAR(10), @User VARCHAR(10) AS
BEGIN
  IF @From = '' SET @From = '1900-01-01'
  IF @To = '' SET @To = '2999-12-31'
  SELECT Sale_Status, COUNT(*) Audits, AVG(Score) Avg_Score FROM QA_AgentDetails
  WHERE (@TL = '' OR TL_Name = @TL) AND (@Agent = '' OR Agent_Name = @Agent) AND (@QA = '' OR Auditor_Name = @QA)
    AND (@Pid = '' OR CONVERT(VARCHAR(10), Process_Id) = @Pid) AND Audit_Date >= CONVERT(DATETIME, @From) AND Audit_Date < DATEADD(dd, 1, CONVERT(DATETIME, @To))
  GROUP BY Sale_Status ORDER BY Sale_Status
END
GO
CREATE PROCEDURE QA_Performers_Report @TL VARCHAR(50), @Agent VARCHAR(50), @QA VARCHAR(50), @From VARCHAR(30), @To VARCHAR(30),
  @Type VARCHAR(50), @Pid VARCHAR(10), @User VARCHAR(10) AS
BEGIN
  IF @From = '' SET @From = '1900-01-01'
  IF @To = '' SET @To = '2999-12-31'
  SELECT Agent_Name, TL_Name, AVG(Score) Avg_Score, CASE WHEN AVG(Score) >= 90 THEN 'Top' WHEN AVG(Score) >= 75 THEN 'Average' ELSE 'Low' END Performance
  FROM QA_AgentDetails
  WHERE (@TL = '' OR TL_Name = @TL) AND (@Agent = '' OR Agent_Name = @Agent) AND (@QA = '' OR Auditor_Name = @QA)
    AND (@Pid = '' OR CONVERT(VARCHAR(10), Process_Id) = @Pid) AND Audit_Date >= CONVERT(DATETIME, @From) AND Audit_Date < DATEADD(dd, 1, CONVERT(DATETIME, @To))
  GROUP BY Agent_Name, TL_Name ORDER BY AVG(Score) DESC
END
GO
CREATE PROCEDURE QA_DQR_Report @TL VARCHAR(50), @Agent VARCHAR(50), @QA VARCHAR(50), @From VARCHAR(30), @To VARCHAR(30),
  @Type VARCHAR(50), @Pid VARCHAR(10), @User VARCHAR(10) AS
BEGIN
  IF @From = '' SET @From = '1900-01-01'
  IF @To = '' SET @To = '2999-12-31'
  SELECT CONVERT(VARCHAR(10), Audit_Date, 101) Audit_Day, COUNT(*) Audits, AVG(Score) Avg_Score, SUM(CASE WHEN Fatal = 1 THEN 1 ELSE 0 END) Fatal_Calls
  FROM QA_AgentDetails
  WHERE (@TL = '' OR TL_Name = @TL) AND (@Agent = '' OR Agent_Name = @Agent) AND (@QA = '' OR Auditor_Name = @QA)
    AND (@Pid = '' OR CONVERT(VARCHAR(10), Process_Id) = @Pid) AND Audit_Date >= CONVERT(DATETIME, @From) AND Audit_Date < DATEADD(dd, 1, CONVERT(DATETIME, @To))
  GROUP BY CONVERT(VARCHAR(10), Audit_Date, 101) ORDER BY CONVERT(VARCHAR(10), Audit_Date, 101)
END
GO
CREATE PROCEDURE QA_AuditWISE_report @TL VARCHAR(50), @Agent VARCHAR(50), @QA VARCHAR(50), @From VARCHAR(30), @To VARCHAR(30),
  @Type VARCHAR(50), @Pid VARCHAR(10), @User VARCHAR(10) AS
BEGIN
  IF @From = '' SET @From = '1900-01-01'
  IF @To = '' SET @To = '2999-12-31'
  SELECT Auditor_Name, COUNT(*) Audits, AVG(Score) Avg_Score FROM QA_AgentDetails
  WHERE (@TL = '' OR TL_Name = @TL) AND (@Agent = '' OR Agent_Name = @Agent) AND (@QA = '' OR Auditor_Name = @QA)
    AND (@Pid = '' OR CONVERT(VARCHAR(10), Process_Id) = @Pid) AND Audit_Date >= CONVERT(DATETIME, @From) AND Audit_Date < DATEADD(dd, 1, CONVERT(DATETIME, @To))
  GROUP BY Auditor_Name ORDER BY Auditor_Name
END
GO
CREATE PROCEDURE QA_TL_WISE_REPORT @TL VARCHAR(50), @Agent VARCHAR(50), @QA VARCHAR(50), @From VARCHAR(30), @To VARCHAR(30),
  @Type VARCHAR(50), @Pid VARCHAR(10), @User VARCHAR(10) AS
BEGIN
  IF @From = '' SET @From = '1900-01-01'
  IF @To = '' SET @To = '2999-12-31'
  SELECT TL_Name, COUNT(DISTINCT Agent_Name) Agents, COUNT(*) Audits, AVG(Score) Avg_Score, SUM(CASE WHEN Fatal = 1 THEN 1 ELSE 0 END) Fatal_Calls
  FROM QA_AgentDetails
  WHERE (@TL = '' OR TL_Name = @TL) AND (@Agent = '' OR Agent_Name = @Agent) AND (@QA = '' OR Auditor_Name = @QA)
    AND (@Pid = '' OR CONVERT(VARCHAR(10), Process_Id) = @Pid) AND Audit_Date >= CONVERT(DATETIME, @From) AND Audit_Date < DATEADD(dd, 1, CONVERT(DATETIME, @To))
  GROUP BY TL_Name ORDER BY TL_Name
END
GO
CREATE PROCEDURE QA_Telecaller_WISE_report @TL VARCHAR(50), @Agent VARCHAR(50), @QA VARCHAR(50), @From VARCHAR(30), @To VARCHAR(30),
  @Type VARCHAR(50), @Pid VARCHAR(10), @User VARCHAR(10) AS
BEGIN
  IF @From = '' SET @From = '1900-01-01'
  IF @To = '' SET @To = '2999-12-31'
  SELECT Agent_Name, TL_Name, Auditor_Name, Audit_Date, Phone_No, Score, Fatal, FTR, Sale_Status, Defect, Remarks FROM QA_AgentDetails
  WHERE (@TL = '' OR TL_Name = @TL) AND (@Agent = '' OR Agent_Name = @Agent) AND (@QA = '' OR Auditor_Name = @QA)
    AND (@Pid = '' OR CONVERT(VARCHAR(10), Process_Id) = @Pid) AND Audit_Date >= CONVERT(DATETIME, @From) AND Audit_Date < DATEADD(dd, 1, CONVERT(DATETIME, @To))
  ORDER BY Agent_Name, Audit_Date
END
GO

-- Admin/QuickLinks.aspx: database size and status, rows per table, indexes.
CREATE PROCEDURE getDatabaseUtilization AS
BEGIN
  SELECT d.name Database_Name, d.state_desc Status, SUM(CASE WHEN f.type_desc = 'ROWS' THEN f.size ELSE 0 END) * 8 / 1024.0 Data_MB,
    SUM(CASE WHEN f.type_desc = 'LOG' THEN f.size ELSE 0 END) * 8 / 1024.0 Log_MB
  FROM sys.databases d, sys.database_files f WHERE d.name = DB_NAME() GROUP BY d.name, d.state_desc
  SELECT t.name Table_Name, SUM(p.rows) Row_Count FROM sys.tables t JOIN sys.partitions p ON p.object_id = t.object_id
  WHERE p.index_id IN (0, 1) GROUP BY t.name ORDER BY t.name
  SELECT OBJECT_NAME(i.object_id) Table_Name, i.name Index_Name, i.type_desc Index_Type, i.is_primary_key Is_Primary_Key
  FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id WHERE i.name IS NOT NULL ORDER BY OBJECT_NAME(i.object_id), i.name
END
GO

-- insertrecord.aspx: leads not dialled yet (the database with fewer gets the next import).
CREATE PROCEDURE SP_IndimartLeadInsertDataPendencychek AS
BEGIN
  SELECT COUNT(*) Pending FROM Campaign_1_Mapping WHERE Dialed = 0
END
GO

-- The hub: callbacks due for the agent in these campaigns of the process (mapped to no agent or to this one).
CREATE PROCEDURE getCallBack @ProcessId INT, @CampaignId VARCHAR(MAX), @AgentName VARCHAR(50) AS
BEGIN
  DECLARE @sql VARCHAR(MAX)
  SET @sql = 'SELECT m.Phone_No, c.SrNo, c.Call_Again_Type, c.Call_Again_PhoneNo, m.master_id, c.Campaign_Id, c.Call_Again_Time'
    + ' FROM Campaign_' + CONVERT(VARCHAR(10), @ProcessId) + '_Mapping c JOIN Process_' + CONVERT(VARCHAR(10), @ProcessId)
    + '_Master m ON m.master_id = c.Customer_Id WHERE c.Campaign_Id IN (' + @CampaignId + ') AND c.Dialed = 1'
    + ' AND c.Call_Again_Time <= GETDATE() AND ISNULL(c.Stop_Calling, 0) = 0 AND ISNULL(c.Do_Not_Call, 0) = 0'
    + ' AND (ISNULL(c.Map_To_Agent, 0) = 0 OR c.Agent_Id = ''' + REPLACE(@AgentName, '''', '''''') + ''') ORDER BY c.Call_Again_Time'
  EXEC(@sql)
END
GO

-- Agent state of an extension (Login, logout, the hub's auto logout); a logout frees the extension.
CREATE PROCEDURE UpdateCRMState @State VARCHAR(30), @Extention_No VARCHAR(20), @Caller_Id VARCHAR(20), @Called_No VARCHAR(20),
  @Agent_Name VARCHAR(50), @Pid INT, @Campaign_Id INT, @Remarks VARCHAR(100), @SrNo INT AS
BEGIN
  UPDATE Admin_Extention_Master SET CRM_State = CASE WHEN @State = 'Login' THEN 'Idle' ELSE @State END, State = @State,
    State_Time = GETDATE() WHERE Extention_No = @Extention_No
  IF @State = 'AdminLogout' OR @State = 'Logout'
  BEGIN
    UPDATE Admin_Extention_Master SET Agent_Name = NULL, Campaign_Id = NULL, TL_Name = NULL, Caller_Id = NULL, Called_No = NULL,
      Log_In_Time = NULL, Break_Id = NULL, Break_Name = NULL, Connection_Id = NULL, PBX_Login = 0 WHERE Extention_No = @Extention_No
    DELETE FROM Extention_ACD WHERE Extention_No = @Extention_No
  END
END
GO

-- The process's briefing list: ('Agent', 'Add', agent, briefing, pid).
CREATE PROCEDURE sp_Briefing @Type VARCHAR(20), @Action VARCHAR(20), @Name VARCHAR(50), @Briefing_Id INT, @Pid INT AS
BEGIN
  IF @Action = 'Add' AND NOT EXISTS (SELECT 1 FROM Briefing_Agent WHERE Member_Type = @Type AND Member_Name = @Name AND Pid = @Pid)
    INSERT INTO Briefing_Agent (Member_Type, Member_Name, Briefing_Id, Pid) VALUES (@Type, @Name, @Briefing_Id, @Pid)
END
GO

-- The one Company_Setup row: an unregistered copy (no AMC date, no agent limit, no modules); the directory
-- is db/directory.ldif's slapd (domain crm.local, service account crmsvc).
INSERT INTO Company_Setup (Company_Id, Company_Name, Company_Logo, SW_Modules, Max_Agent, AMC_Date, TMS_IP, Admin_Multi_Login,
  User_Multi_Login, Authenticate_with_active_directory, Domain_Controller_Name, Domain_Server_IP, Domain_Server_User_Name,
  Domain_Server_User_Password, App_Auto_logout, Admin_Reset_Pwd, Admin_Reset_Pwd_Days, Agent_Change_Pwd, Agent_Reset_Pwd,
  Agent_Reset_Pwd_Days, Is_Previous_Pwd_Admin, Is_Previous_Pwd_Agent)
VALUES (1, 'Northwind Contact Centre', 'images/logo.png', '', '', NULL, '127.0.0.1', 0, 0, 0, 'crm.local',
  '127.0.0.1:3890', 'crmsvc', 'crmsvc123', 0, 1, 15, 0, 0, 15, 1, 1)
GO
