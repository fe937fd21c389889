-- Demo rows for trying the CRM and for the tests (loaded after schema.sql into both databases).
-- Passwords (stored as upper-case hex SHA-256 of the UTF-8 text, as FunctionClass.GetHash makes them):
--   agents agent1..agent5: agent123 (agent5 disabled)
--   users: admin/admin123 (User_Id 1), qamanager/qa123 (Quality Manager), tl1, tl2/tl123 (team leads),
--   auditor1, auditor2/audit123 (auditors), remoteuser/remote123 (only on computer CC-PC-07),
--   newuser/new123 (must change password; old123 was used before)
-- Extensions: 1001 bound to this computer (127.0.0.1), 1002, 1003 and 2001 free, 1005 taken by agent3 (logged in, Idle).
INSERT INTO Process (Pid, Process_Name, Process_Code, Process_Status, IsBackend, Use_Easygo, IsMulti_ACD_Login, Call_back_Interval_Time) VALUES
  (1, 'Sales', 'SAL', 1, 0, 1, 0, 5),
  (2, 'Customer Care', 'CC', 1, 0, 0, 1, 60),
  (3, 'Back Office', 'BO', 1, 1, 0, 0, 60)
GO
INSERT INTO Campaign_Master (Campaign_Id, Campaign_Name, Process_Id, Status, Type, StartDate, EndDate, Default_Campaign, ACD_Code, From_Hrs, To_Hrs) VALUES
  (1, 'Sales Outbound', 1, 1, 'Outbound', DATEADD(dd, -30, GETDATE()), DATEADD(dd, 30, GETDATE()), 1, '5001', '00:00:00', '23:59:59'),
  (2, 'Sales Inbound', 1, 1, 'Inbound', DATEADD(dd, -30, GETDATE()), DATEADD(dd, 30, GETDATE()), 0, '5002', '00:00:00', '23:59:59'),
  (3, 'Care Inbound', 2, 1, 'Inbound', DATEADD(dd, -30, GETDATE()), DATEADD(dd, 30, GETDATE()), 1, '6001', '00:00:00', '23:59:59'),
  (4, 'Lead Followup', 1, 1, 'Outbound', DATEADD(dd, -30, GETDATE()), DATEADD(dd, 30, GETDATE()), 0, '0', '00:00:00', '23:59:59')
GO
INSERT INTO Admin_Extention_Master (Extention_No, Computer_Name, Pid) VALUES ('1001', '127.0.0.1', 1), ('1002', '', 1), ('1003', '', 1), ('2001', '', 2)
INSERT INTO Admin_Extention_Master (Extention_No, Computer_Name, Pid, Agent_Name, Campaign_Id, TL_Name, Log_In_Time, Last_Time, State_Time, State, CRM_State, PBX_Login, SrNo, Manual_On, Take_Next_Call, Stop_Call_Back, Break_Id, Connection_Id) VALUES
  ('1005', 'CC-PC-05', 1, 'agent3', 1, 'tl2', GETDATE(), GETDATE(), GETDATE(), 'Idle', 'Idle', 1, 0, 0, 0, 0, 1, NULL)
INSERT INTO Extension_Process (Extension_No, Process_Id) VALUES ('1001', 1), ('1002', 1), ('1005', 1), ('2001', 2)
INSERT INTO Extention_ACD (Extention_No, Campaign_Id, ACD_Code, Pause_extention) VALUES ('1005', 1, '5001', 0)
GO
INSERT INTO Agent_Break_Master (Break_Id, Break_Name, Break_Time) VALUES (1, 'Tea Break', 15), (2, 'Lunch', 30), (3, 'Meeting', 10)
GO
INSERT INTO Admin_Agent_Master (Agent_Name, Agent_Pwd, Pid, Campaign_Id, ExtentionNo, Team_Leader_Id, Disable, Pwd_Change_On) VALUES
  ('agent1', 'F44D1AC9BF0C69B083380B86DBDF3B73797150E3CCA4820AC399F7917E607647', 1, 1, NULL, 3, 0, GETDATE()),
  ('agent2', 'F44D1AC9BF0C69B083380B86DBDF3B73797150E3CCA4820AC399F7917E607647', 1, 1, '1002', 3, 0, GETDATE()),
  ('agent3', 'F44D1AC9BF0C69B083380B86DBDF3B73797150E3CCA4820AC399F7917E607647', 1, 1, '1005', 4, 0, GETDATE()),
  ('agent4', 'F44D1AC9BF0C69B083380B86DBDF3B73797150E3CCA4820AC399F7917E607647', 2, 3, NULL, 4, 0, GETDATE()),
  ('agent5', 'F44D1AC9BF0C69B083380B86DBDF3B73797150E3CCA4820AC399F7917E607647', 1, 1, NULL, 3, 1, GETDATE())
INSERT INTO Admin_Agent_Campaign (Agent_Name, Campaign_Id) VALUES ('agent1', 1), ('agent1', 2), ('agent2', 1), ('agent3', 1), ('agent4', 3)
INSERT INTO Agent_Campaign_Skill_Level (Agent_Name, Campaign_Id, Incoming_Calls, Call_limit) VALUES ('agent1', 1, 0, 10), ('agent3', 1, 0, 10)
GO
INSERT INTO User_Mastre_Group_Rights (Group_Id, Group_Name) VALUES (1, 'Auditor'), (2, 'Quality Manager'), (3, 'Team Leader'), (4, 'Administrator')
INSERT INTO Process_Rights_Group_Rights (Group_Id, Process_Id, View_Process) VALUES (2, 1, 1), (2, 2, 1), (4, 1, 1)
GO
INSERT INTO User_Master (User_Id, User_Name, User_Pwd, User_Group_Id, IsTeamLeader, User_Login_IP, Disable, Pwd_Change_On) VALUES
  (1, 'admin', '240BE518FABD2724DDB6F04EEB1DA5967448D7E831C08C8FA822809F74C720A9', 4, 0, '', 0, GETDATE()),
  (2, 'qamanager', 'E97AF628DEABDDCC642D00C9B0FA3C488E54FE9BBE557975E5F45E5C9F04EA82', 2, 0, '', 0, GETDATE()),
  (3, 'tl1', '94F3A127BEF84D4C21FE67872932C12CCCA1CC260997AE708960B8A79D04EFF1', 3, 1, '', 0, GETDATE()),
  (4, 'tl2', '94F3A127BEF84D4C21FE67872932C12CCCA1CC260997AE708960B8A79D04EFF1', 3, 1, '', 0, GETDATE()),
  (5, 'auditor1', '0B26F7CAA1C2E5E3F11ADFD22F47403ED214A1D4451117A18EA726B451A3AA61', 1, 0, '', 0, GETDATE()),
  (6, 'auditor2', '0B26F7CAA1C2E5E3F11ADFD22F47403ED214A1D4451117A18EA726B451A3AA61', 1, 0, '', 0, GETDATE()),
  (7, 'remoteuser', 'FD5420BB7496B2407DBC771A20DD7DB0EC17C53E997733E50C83FE8D27DE2543', 2, 0, 'CC-PC-07', 0, GETDATE()),
  (8, 'newuser', '4D17FCBDE3767E77A11F173CD1A1B2A6959B3CC2075D553759528E6BE4149475', 2, 0, '', 0, NULL)
INSERT INTO Password_Log (Change_Date, Login_Id, Password) VALUES
  (DATEADD(dd, -60, GETDATE()), '8', '841A94CDD2E04C6CB3E24E3CAB7498D176170611382FCC8387EBAA1AC7E95880')
INSERT INTO Process_Rights (User_Id, Process_Id, View_Process) VALUES (2, 1, 1), (2, 2, 1), (8, 1, 1)
INSERT INTO Campaign_Rights (User_Id, Campaign_Id, View_Campaign) VALUES (2, 1, 1), (2, 2, 1), (2, 3, 1)
INSERT INTO Branch_User (Branch_Id, User_Id) VALUES (1, 2)
GO
INSERT INTO QA_AgentDetails (Process_Id, Agent_Name, TL_Name, Auditor_Name, Audit_Date, SrNo, Phone_No, Score, Fatal, FTR, Sale_Status, Defect, Remarks) VALUES
  (1, 'agent1', 'tl1', 'auditor1', GETDATE(), 101, '9876500101', 92, 0, 1, 'Sale', 'None', 'Good opening'),
  (1, 'agent1', 'tl1', 'auditor2', DATEADD(dd, -2, GETDATE()), 102, '9876500102', 78, 0, 0, 'No Sale', 'Hold procedure', 'Long hold'),
  (1, 'agent1', 'tl1', 'auditor1', DATEADD(dd, -40, GETDATE()), 103, '9876500103', 64, 1, 0, 'No Sale', 'Wrong information', 'Wrong price'),
  (1, 'agent2', 'tl1', 'auditor1', GETDATE(), 104, '9876500104', 85, 0, 1, 'Sale', 'Greeting missed', 'No greeting'),
  (1, 'agent2', 'tl1', 'auditor2', DATEADD(dd, -10, GETDATE()), 105, '9876500105', 95, 0, 1, 'Sale', 'None', 'Clear pitch'),
  (1, 'agent3', 'tl2', 'auditor2', GETDATE(), 106, '9876500106', 88, 0, 1, 'No Sale', 'None', 'Polite'),
  (1, 'agent3', 'tl2', 'auditor1', DATEADD(dd, -1, GETDATE()), 107, '9876500107', 58, 1, 0, 'No Sale', 'Wrong information', 'Wrong plan told'),
  (2, 'agent4', 'tl2', 'auditor2', GETDATE(), 108, '9876500108', 97, 0, 1, 'Sale', 'None', 'Excellent'),
  (2, 'agent4', 'tl2', 'auditor1', DATEADD(dd, -35, GETDATE()), 109, '9876500109', 81, 0, 0, 'No Sale', 'Hold procedure', 'Hold not announced')
GO
-- Leads of process 1: master 1 has a callback due for agent3 (campaign 1), master 2 is not dialled yet.
INSERT INTO File_1_Master (File_Name, Inserted_On, IsActive, Mark_For_Deletion) VALUES ('demo.ei', GETDATE(), 1, 0)
INSERT INTO Process_1_Master (SAN_InsertDate, SAN_FileName, Phone_No, SAN_DNC, USER_NAME, TITLE, DESCRIPTION, LEAP_AUTH_ID, GLUSR_USR_ID, S_Mobile, Secondary_Mobile, LEAD_TYPE, SKILL_GROUP) VALUES
  (DATEADD(dd, -1, GETDATE()), 'External Interface', '9876500011', 0, 'Ravi Kumar', 'Water purifier', 'Needs a quote', 'LA-1001', 'GU-1001', '', '', 'Buyer', '0'),
  (GETDATE(), 'External Interface', '9876500012', 0, 'Asha Menon', 'Air cooler', 'Asked for a demo', 'LA-1002', 'GU-1002', '', '', 'Buyer', '0')
INSERT INTO Campaign_1_Mapping (Campaign_Id, Customer_Id, File_Id, Dialed, No_Of_Attempts, Do_Not_Call, Stop_Calling, Call_Again_PhoneNo, Call_Again_Time, Call_Again_Type, Agent_Id, Map_To_Agent) VALUES
  (1, 1, 1, 1, 1, 0, 0, '9876500011', DATEADD(mi, -10, GETDATE()), 'CallBack', 'agent3', 1),
  (1, 2, 1, 0, 0, 0, 0, '9876500012', NULL, 'External API', NULL, 0)
GO
