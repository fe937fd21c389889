using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using Newtonsoft.Json;

/// <summary>
/// The pages' helper: data on the ConnectionString database, list binding, conversions, password
/// hashes, the directory (LDAP) and the copy's registration.
/// </summary>
public class FunctionClass
{
    private string sConnectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;
    private SqlCommand command;
    public SqlConnection con;

    #region Data
    /// <summary>
    /// function to open the connection.
    /// </summary>
    public void OpenConnection()
    {
        try
        {
            this.con = new SqlConnection(sConnectionString);
            this.con.Open();
        }
        catch (SqlException sqlExp)
        {
            throw new Exception("Database Error: " + sqlExp.Message, sqlExp);
        }
        catch (Exception exp)
        {
            throw new Exception("Application Error: " + exp.Message, exp);
        }
    }

    /// <summary>
    /// function to close the connection.
    /// </summary>
    public void CloseConnection()
    {
        if (this.con != null && this.con.State != ConnectionState.Closed)
        {
            this.con.Close();
            this.con.Dispose();
        }
    }

    public DataTable GetData(string sqlString)
    {
        DataSet ds = GetDataSet(sqlString);
        return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
    }

    /// <summary>
    /// Every result set of the statement, one table each, in order.
    /// </summary>
    public DataSet GetDataSet(string sqlString)
    {
        this.OpenConnection();

        SqlDataAdapter adapter = new SqlDataAdapter(sqlString, con);
        DataSet resultSet = new DataSet();
        try
        {
            adapter.Fill(resultSet);
        }
        catch (SqlException sqlExp)
        {
            throw new Exception("Database Error: " + sqlExp.Number + sqlExp.Message + " SQL STATEMENT :" + sqlString, sqlExp);
        }
        catch (Exception exp)
        {
            throw new Exception("Application Error: " + exp.Message + " SQL STATEMENT :" + sqlString, exp);
        }
        finally
        {
            adapter.Dispose();
            this.CloseConnection();
        }

        return resultSet;
    }

    /// <summary>
    /// A NULL or missing result becomes an empty string.
    /// </summary>
    public string ExecuteScalarString(string sqlString)
    {
        return Execute(sqlString, null, cmd => { cmd.CommandTimeout = 0; return Convert.ToString(cmd.ExecuteScalar()); });
    }

    /// <summary>
    /// A NULL result converts to 0.
    /// </summary>
    public int ExecuteScalar(string sqlString, Dictionary<string, object> parameters = null)
    {
        return Execute(sqlString, parameters, cmd => Convert.ToInt32(cmd.ExecuteScalar()));
    }

    /// <summary>
    /// Runs a statement with its values as parameters; returns the first column of the first row,
    /// or null when there is none.
    /// </summary>
    public object ExecuteScalarWithParameters(string sqlString, Dictionary<string, object> parameters)
    {
        return Execute(sqlString, parameters, cmd => cmd.ExecuteScalar());
    }

    /// <summary>
    /// Executes a statement and returns the number of rows affected.
    /// </summary>
    public int ExecuteCommand(string sqlString, Dictionary<string, object> parameters = null)
    {
        return Execute(sqlString, parameters, cmd => cmd.ExecuteNonQuery());
    }

    /// <summary>
    /// Runs the statement on the connection field and retries it while SQL Server returns error
    /// 1205 (deadlock victim), after a random 1–5 seconds; any other error is wrapped and rethrown.
    /// </summary>
    private T Execute<T>(string sqlString, Dictionary<string, object> parameters, Func<SqlCommand, T> run)
    {
        Random randomproc = new Random();
        while (true)
        {
            try
            {
                this.OpenConnection();
                command = new SqlCommand(sqlString, con);
                if (parameters != null)
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    }
                }
                return run(command);
            }
            catch (SqlException err)
            {
                if (err.Number != 1205)
                {
                    throw new Exception("Database Error: " + err.Message + " IN " + sqlString, err);
                }
                System.Threading.Thread.Sleep(randomproc.Next(1000, 5000));
            }
            catch (Exception err)
            {
                throw new Exception("Application Error: " + err.Message + " IN " + sqlString, err);
            }
            finally
            {
                if (command != null) command.Dispose();
                this.CloseConnection();
            }
        }
    }

    /// <summary>
    /// Adds the column (with its default, filled into the rows already there) only when the table
    /// lacks it, so an older database gets what the pages read.
    /// </summary>
    public void AddColumn(string TableName, string ColumnName, string DataType, string DefaultValue = null)
    {
        if (Convert.ToInt32(ExecuteScalarWithParameters("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @ColumnName",
            new Dictionary<string, object> { { "@TableName", TableName }, { "@ColumnName", ColumnName } })) == 0)
        {
            ExecuteCommand("ALTER TABLE [" + TableName + "] ADD [" + ColumnName + "] " + DataType +
                (DefaultValue == null ? "" : " DEFAULT '" + DefaultValue.Replace("'", "''") + "' WITH VALUES"));
        }
    }
    #endregion

    #region Lists
    /// <summary>
    /// Fills the list from the statement (first column value, second text) after a leading
    /// "--Select--" item.
    /// </summary>
    public void BindDropDown(ref DropDownList ddl, string sqlString)
    {
        BindList(ddl, sqlString);
    }

    public void BindListBox(ref ListBox lst, string sqlString)
    {
        BindList(lst, sqlString);
    }

    private void BindList(ListControl list, string sqlString)
    {
        DataTable dt = GetData(sqlString);
        list.Items.Clear();
        list.Items.Add(new ListItem("--Select--", "--Select--"));
        foreach (DataRow dr in dt.Rows)
        {
            list.Items.Add(new ListItem(dr[1].ToString(), dr[0].ToString()));
        }
    }

    /// <summary>
    /// Selects the item of that value, or the leading "--Select--" item when there is none.
    /// </summary>
    public void SelectValue(ref DropDownList ddl, string value)
    {
        SelectListValue(ddl, value);
    }

    public void SelectValue(ref ListBox lst, string value)
    {
        SelectListValue(lst, value);
    }

    private void SelectListValue(ListControl list, string value)
    {
        list.ClearSelection();
        ListItem item = list.Items.FindByValue(value ?? "");
        if (item == null && list.Items.Count > 0)
        {
            item = list.Items[0];
        }
        if (item != null)
        {
            item.Selected = true;
        }
    }
    #endregion

    #region Conversions
    /// <summary>
    /// The number the text holds, or 0.
    /// </summary>
    public int StringToInt(string value)
    {
        int result;
        return int.TryParse(value, out result) ? result : 0;
    }

    /// <summary>
    /// "True"/"true" or a non-zero number is true; anything else false.
    /// </summary>
    public bool StringToBoolean(string value)
    {
        bool result;
        return bool.TryParse(value, out result) ? result : StringToInt(value) != 0;
    }

    /// <summary>
    /// StringToBoolean as text ("True"/"False"), for a HiddenField's Value.
    /// </summary>
    public string StringToBool(string value)
    {
        return StringToBoolean(value).ToString();
    }

    /// <summary>
    /// Digits only, 10 to 15 of them.
    /// </summary>
    public bool IsPhoneNo(string value)
    {
        if (value == null || value.Length < 10 || value.Length > 15)
        {
            return false;
        }
        foreach (char c in value)
        {
            if (!char.IsDigit(c))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Substring that stops at the end of the text instead of throwing.
    /// </summary>
    public string SubString(string value, int startIndex, int length)
    {
        if (value == null || startIndex >= value.Length)
        {
            return "";
        }
        startIndex = Math.Max(startIndex, 0);
        return value.Substring(startIndex, Math.Min(length, value.Length - startIndex));
    }

    /// <summary>
    /// Upper-case hex SHA-256 of the text's UTF-8 bytes, as passwords are stored.
    /// </summary>
    public string GetHash(string value)
    {
        using (SHA256 sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "");
        }
    }
    #endregion

    #region Product
    public string DevelopedBy()
    {
        return "Fabrikam Systems";
    }

    public string SoftwareVersion()
    {
        return "Ver. " + GarleVia.UpdatesDetails.Last_UpdateOn_Date;
    }
    #endregion

    #region Active Directory
    // LDAP is spoken here over a plain TCP connection (BER, RFC 4511: simple bind and one search),
    // not through System.DirectoryServices: on Mono that wraps Novell.Directory.Ldap, whose reader
    // thread throws unhandled (ObjectDisposedException, NullReferenceException) when a connection
    // closes, which ends the whole site's process.

    /// <summary>
    /// True when the directory that Company_Setup names knows the user and takes the password.
    /// </summary>
    public bool ValidateUserWithActiveDirectory(string UserName, string Password)
    {
        return AuthenticateAgentWithActiveDirectory(UserName, Password);
    }

    /// <summary>
    /// True when the directory knows the user and takes the password (an empty one never).
    /// </summary>
    public bool AuthenticateAgentWithActiveDirectory(string UserName, string Password)
    {
        return !string.IsNullOrEmpty(Password) && DomainUser(UserName, Password);
    }

    /// <summary>
    /// Binds to the directory at Domain_Server_IP (host[:port]) as the service account
    /// CN=Domain_Server_User_Name directly under the domain Domain_Controller_Name (crm.local:
    /// DC=crm,DC=local), and searches the domain for the account name (sAMAccountName), then binds
    /// as the user found with the password. False when the directory cannot be asked.
    /// </summary>
    private bool DomainUser(string UserName, string Password)
    {
        DataTable dt = GetData("SELECT Domain_Server_IP,Domain_Controller_Name,Domain_Server_User_Name,Domain_Server_User_Password FROM Company_Setup");
        string domain = "DC=" + dt.Rows[0]["Domain_Controller_Name"].ToString().Trim().Replace(".", ",DC=");
        string[] server = dt.Rows[0]["Domain_Server_IP"].ToString().Trim().Split(':');
        try
        {
            using (TcpClient client = new TcpClient(server[0], server.Length > 1 ? StringToInt(server[1]) : 389))
            using (NetworkStream stream = client.GetStream())
            {
                client.ReceiveTimeout = 10000;
                if (!LdapBind(stream, 1, "CN=" + dt.Rows[0]["Domain_Server_User_Name"] + "," + domain, dt.Rows[0]["Domain_Server_User_Password"].ToString()))
                {
                    return false;
                }
                // SearchRequest: the whole subtree, one entry, names only, (sAMAccountName=user).
                LdapWrite(stream, 2, Ber(0x63, Ber(0x04, domain), Ber(0x0A, 2), Ber(0x0A, 0), Ber(0x02, 1), Ber(0x02, 10), Ber(0x01, 0xFF),
                    Ber(0xA3, Ber(0x04, "sAMAccountName"), Ber(0x04, (UserName ?? "").Trim())), Ber(0x30, Ber(0x04, "1.1"))));
                string userDn = null;
                int tag, nameTag;
                do
                {
                    byte[] response = LdapRead(stream, out tag);
                    if (tag == 0x64 && userDn == null)
                    {
                        userDn = Encoding.UTF8.GetString(BerRead(new MemoryStream(response), out nameTag));
                    }
                } while (tag != 0x65);
                return userDn != null && LdapBind(stream, 3, userDn, Password);
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Simple bind; true when the directory answers success (resultCode 0).
    /// </summary>
    private static bool LdapBind(Stream stream, int messageId, string name, string password)
    {
        LdapWrite(stream, messageId, Ber(0x60, Ber(0x02, 3), Ber(0x04, name), Ber(0x80, password)));
        int tag, codeTag;
        byte[] response = LdapRead(stream, out tag);
        return tag == 0x61 && BerRead(new MemoryStream(response), out codeTag)[0] == 0;
    }

    private static void LdapWrite(Stream stream, int messageId, byte[] operation)
    {
        byte[] message = Ber(0x30, Ber(0x02, messageId), operation);
        stream.Write(message, 0, message.Length);
    }

    /// <summary>
    /// Reads one LDAP message and returns its operation's content; tag is the operation's tag.
    /// </summary>
    private static byte[] LdapRead(Stream stream, out int tag)
    {
        MemoryStream message = new MemoryStream(BerRead(stream, out tag));
        BerRead(message, out tag);
        return BerRead(message, out tag);
    }

    /// <summary>
    /// BER element (X.690): tag, length, content.
    /// </summary>
    private static byte[] Ber(int tag, params byte[][] contents)
    {
        MemoryStream content = new MemoryStream();
        foreach (byte[] part in contents)
        {
            content.Write(part, 0, part.Length);
        }
        MemoryStream element = new MemoryStream();
        element.WriteByte((byte)tag);
        if (content.Length > 127)
        {
            element.WriteByte(0x82);
            element.WriteByte((byte)(content.Length >> 8));
        }
        element.WriteByte((byte)content.Length);
        content.WriteTo(element);
        return element.ToArray();
    }

    private static byte[] Ber(int tag, string value)
    {
        return Ber(tag, Encoding.UTF8.GetBytes(value ?? ""));
    }

    /// <summary>
    /// A one-byte INTEGER, ENUMERATED or BOOLEAN.
    /// </summary>
    private static byte[] Ber(int tag, int value)
    {
        return Ber(tag, new byte[] { (byte)value });
    }

    private static byte[] BerRead(Stream stream, out int tag)
    {
        tag = BerByte(stream);
        int length = BerByte(stream);
        if (length > 127)
        {
            int count = length & 0x7F;
            length = 0;
            for (int i = 0; i < count; i++)
            {
                length = (length << 8) | BerByte(stream);
            }
        }
        byte[] content = new byte[length];
        for (int read = 0; read < length; )
        {
            int count = stream.Read(content, read, length - read);
            if (count <= 0)
            {
                throw new EndOfStreamException();
            }
            read += count;
        }
        return content;
    }

    private static int BerByte(Stream stream)
    {
        int value = stream.ReadByte();
        if (value < 0)
        {
            throw new EndOfStreamException();
        }
        return value;
    }
    #endregion

    #region Registration
    /// <summary>
    /// Asks the maker's registration server (appSettings RegistrationServer) about this copy, by
    /// company name and version. It answers the copy's registration as JSON: Status ("1" when
    /// registered), and with a registration its AMC_Upto date and Master_Password. An unreachable
    /// server or any other answer leaves the copy unregistered; this copy holds no registration.
    /// </summary>
    private Dictionary<string, string> Registration()
    {
        try
        {
            SortedDictionary<string, string> reqParam = new SortedDictionary<string, string>();
            reqParam.Add("company", HttpUtility.UrlEncode(ExecuteScalarString("SELECT Company_Name FROM Company_Setup")));
            reqParam.Add("version", HttpUtility.UrlEncode(GarleVia.UpdatesDetails.Last_UpdateOn_Date));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["RegistrationServer"] + "?" + reqParam.ToWebString());
            request.Method = Method.GET.ToString();
            request.Timeout = 10000;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd()) ?? new Dictionary<string, string>();
            }
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    private static string Value(Dictionary<string, string> registration, string key)
    {
        string value;
        return registration.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>
    /// True when the registration server confirms this copy's registration; status is its answer
    /// ("0" when there is none).
    /// </summary>
    public bool CheckOnlineRegistration(out string status)
    {
        status = Value(Registration(), "Status") ?? "0";
        return status == "1";
    }

    public bool isDemoCopyOfSoftware(out string status)
    {
        return !CheckOnlineRegistration(out status);
    }

    /// <summary>
    /// Days left on the AMC of a confirmed registration (negative once past); 0 for a copy with
    /// no registration or no AMC date, as it has none left.
    /// </summary>
    public int AMCExpiringDays()
    {
        Dictionary<string, string> registration = Registration();
        DateTime amcUpto;
        if (Value(registration, "Status") == "1" && DateTime.TryParse(Value(registration, "AMC_Upto"), out amcUpto))
        {
            return (amcUpto.Date - DateTime.Today).Days;
        }
        return 0;
    }

    public bool isAMCExpired()
    {
        return AMCExpiringDays() <= 0;
    }

    /// <summary>
    /// The master password of a confirmed registration; null (which no typed password equals)
    /// when there is none.
    /// </summary>
    public string MasterPassword()
    {
        Dictionary<string, string> registration = Registration();
        return Value(registration, "Status") == "1" ? Value(registration, "Master_Password") : null;
    }

    /// <summary>
    /// AES encryption of the text under a key derived from a fixed in-code phrase and salt; base64.
    /// It only encrypts: a stored Max_Agent or SW_Modules value goes through it as text, and its
    /// base64 never reads as a number.
    /// </summary>
    public string EncryptString(string value)
    {
        using (Rfc2898DeriveBytes derived = new Rfc2898DeriveBytes("FunciotnClass.EncryptString", Encoding.UTF8.GetBytes("CRM.Salt")))
        using (Aes aes = Aes.Create())
        {
            aes.Key = derived.GetBytes(32);
            aes.IV = derived.GetBytes(16);
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }
    }
    #endregion
}
