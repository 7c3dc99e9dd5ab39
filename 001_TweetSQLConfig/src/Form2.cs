/*
 * Installs a set of CLR stored procedures and scalar functions into one SQL Server database over a
 * connection supplied by the calling form, and records each step in a read-only text box. The
 * caller passes the connection, an initial message, the database name and its own form, which
 * becomes this form's owner and is re-enabled when this one closes. Clicking Install runs
 * installTweetSQL on the UI thread: it enables CLR, sets TRUSTWORTHY, switches to the database,
 * drops earlier modules and assemblies, registers two assemblies, and creates each procedure or
 * function through runSQL. Each step is logged through installLog, and the log can be saved to a
 * text file.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace Tweet_SQL_Config
{
    public partial class Form2 : Form
    {
        /// <summary>
        /// The caller's connection, used by every command in this form. It is never opened or
        /// closed here, so it must already be open when Install is clicked, and the USE statements
        /// run on it leave its session in the target database afterwards.
        /// </summary>
        SqlConnection conn = null;
        /// <summary>
        /// Text placed in the log box when the form loads; every later log entry is appended after
        /// it on a new line.
        /// </summary>
        string message;
        /// <summary>
        /// Target database name. It reaches SQL text only through quoteIdentifier, while the log
        /// lines show it as given.
        /// </summary>
        string database;

        /// <summary>
        /// The calling form; it becomes this form's Owner and is re-enabled and focused again when
        /// this form closes.
        /// </summary>
        Form Form1;

        /// <summary>
        /// Only stores state; nothing here touches the database, so the install starts only from
        /// the Install button.
        /// </summary>
        public Form2(Form Form1, SqlConnection conn, string message, string database)
        {
            // Creates the controls and wires the Load, FormClosed and button Click handlers used
            // below.
            InitializeComponent();

            this.conn = conn;
            this.message = message;
            this.database = database;
            this.Form1 = Form1;
            // An owned form stays above its owner, is minimised with it and is closed when the
            // owner closes.
            this.Owner = Form1;

        }

        private void Form2_Load(object sender, EventArgs e)
        {
            // Runs once when the form is first shown, so the initial message is in place before
            // any install step appends to it.
            installMessages.Text = message;
        }

        private void cancelBtn_Click(object sender, EventArgs e)
        {
            // Also reached by the Esc key, since the designer makes this button the form's
            // CancelButton; closing raises FormClosed, which hands control back to Form1.
            this.Close();
        }

        /// <summary>
        /// The button serves two roles, told apart by its caption: "Install" runs the whole
        /// install, and after success installTweetSQL changes the caption to "Finish", which makes
        /// the next click close the form. Enter lands here too, because the designer makes this
        /// button the AcceptButton.
        /// </summary>
        private void installBtn_Click(object sender, EventArgs e)
        {
            try
            {
                if (installBtn.Text == "Install")
                {
                    // Disabled before the long synchronous run and re-enabled only at the very end
                    // of installTweetSQL, so if any step throws it stays disabled and the user is
                    // left with Cancel and Save Log.
                    installBtn.Enabled = false;
                    // Runs on the UI thread and blocks it until every statement has executed;
                    // progress stays visible only because installLog forces a repaint after each
                    // entry.
                    installTweetSQL();
                    // Reached only when installTweetSQL returned normally. After a failure the
                    // exception skips this line, so Cancel stays usable; after success the form is
                    // closed through Finish or the window's close box.
                    cancelBtn.Enabled = false;
                }
                else
                {
                    // The caption is "Finish" here, set at the end of a successful install.
                    this.Close();
                }
                
            }
            catch (Exception ex)
            {
                // Shows the error with this form as owner, then also appends it to the log, so a
                // saved log ends with the error after the last step that was logged.
                MessageBox.Show(this,ex.Message,"Error");
                installLog("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Escapes a name for use between square brackets by doubling every closing bracket, which
        /// is how T-SQL escapes ']' inside a delimited identifier; the caller adds the brackets.
        /// Example: my]db becomes my]]db, giving [my]]db] in the statement. A null name comes back
        /// as null.
        /// </summary>
        private static string quoteIdentifier(string name)
        {
            return name == null ? name : name.Replace("]", "]]");
        }

        /// <summary>
        /// Escapes a value for use inside a single-quoted T-SQL string literal by doubling each
        /// apostrophe; the caller adds the quotes. Example: D:\it's\ becomes D:\it''s\, so the path
        /// stays one literal. Null comes back unchanged.
        /// </summary>
        private static string quoteLiteral(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Runs the install as a fixed sequence of separate batches on the shared connection. The
        /// order matters: server and database options first, then switching the session to the
        /// target database, then removing old modules before old assemblies, then registering
        /// assemblies before the procedures and functions that point into them. A failing statement
        /// throws out of the method and leaves the database partly installed; the drop steps at the
        /// start are what let a rerun begin from scratch.
        /// </summary>
        private void installTweetSQL()
        {

            // The catch below only rethrows, so every exception reaches installBtn_Click, which
            // reports and logs it.
            try
            {

                // Enable CLR
                string sql_command = "EXEC sp_configure 'clr enabled' , '1'; RECONFIGURE;";

                // sp_configure changes a server-wide option and RECONFIGURE applies it; this needs
                // server-level rights, so a login without them fails here before the database is
                // touched.
                runSQL(conn, sql_command);
                installLog("SQLCLR Enabled");

                // Set Trustworthy
                sql_command ="ALTER DATABASE [" + quoteIdentifier(database) + "] SET TRUSTWORTHY ON";
                // TRUSTWORTHY ON is one of the conditions under which SQL Server accepts
                // assemblies created WITH PERMISSION_SET = UNSAFE, as both assemblies below are;
                // without it, or some other form of trust such as signing, the CREATE ASSEMBLY
                // step fails.
                runSQL(conn,sql_command);

                installLog("Set TRUSTWORTHY option");

                // What user are we connected as?
                SqlDataReader dr;
                // Reads the login name of this connection through SYSTEM_USER; the query yields a
                // single row.
                SqlCommand sqlGetUser = new SqlCommand("SELECT SYSTEM_USER AS [user]", conn);
                dr = sqlGetUser.ExecuteReader();

                // Stays null if the reader returns no rows; otherwise the loop keeps the value
                // from the last row read.
                string user = null;

                while (dr.Read())
                {
                    user = dr["user"].ToString(); 
                }

                // The reader must be closed before the next command, because a connection without
                // multiple active result sets allows only one open reader and any other command on
                // it would throw.
                dr.Close();

                // Selecting master database
                sql_command = "USE master";
                // USE changes the current database of this session, so every later statement,
                // including CREATE ASSEMBLY and CREATE PROCEDURE, runs in the database selected
                // last.
                runSQL(conn,sql_command);
                installLog("Using master");

                // Select Tweet-SQL configuration database
                sql_command = "USE [" + quoteIdentifier(database) + "]";
                // The bracketed, escaped name lets databases with spaces or brackets in their
                // names be selected; all objects below are created in this database.
                runSQL(conn,sql_command);
                installLog("Using [" + database + "]");


                runSQL(conn, sql_command);

                // Every procedure and function created below is in this drop list, so running the
                // installer again starts from a clean database. A new procedure or function must
                // be added here too. Otherwise a second run fails on its CREATE because the name
                // already exists, and the assembly drop below fails because a module still
                // references the assembly.
                sql_command =
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_usr_show' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_usr_show;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_usr_featured' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_usr_featured;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_blk_destroy' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_blk_destroy;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_verify_credentials' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_acc_verify_credentials;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_end_session' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_acc_end_session;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_msg_sent' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_msg_sent;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_location' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_acc_update_location;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_archive' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_acc_archive;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_msg_direct_messages' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_msg_direct_messages;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_hlp_test' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_hlp_test;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_frd_destroy' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_frd_destroy;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_cfg_resultset_send' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_cfg_resultset_send;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_blk_create' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_blk_create;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_hlp_downtime_schedule' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_hlp_downtime_schedule;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_delivery_device' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_acc_update_delivery_device;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_user_timeline' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_sts_user_timeline;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sog_friends' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_sog_friends;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_profile_background_image' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_acc_update_profile_background_image;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_not_leave' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_not_leave;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_frd_exists' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_frd_exists;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_frd_create' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_frd_create;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_profile_colors' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_acc_update_profile_colors;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_profile' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_acc_update_profile;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_rate_limit_status' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_acc_rate_limit_status;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fav_destroy' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_fav_destroy;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_cfg_loginDetails' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_cfg_loginDetails;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_friends_timeline' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_sts_friends_timeline;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sog_followersTable' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_sog_followersTable;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_msg_new' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_msg_new;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fav_favourites' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_fav_favourites;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_usr_followers' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_usr_followers;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_show' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_sts_show;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_replies' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_sts_replies;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_destroy' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_sts_destroy;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sog_friendsTable' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_sog_friendsTable;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_not_follow' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_not_follow;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_msg_destroy' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_msg_destroy;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_cfg_no_type_array' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_cfg_no_type_array;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sog_followers' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_sog_followers;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_public_timeline' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_sts_public_timeline;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fav_create' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_fav_create;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_usr_friends' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_usr_friends;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_src_search' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_src_search;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_cfg_http_request_timeout' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_cfg_http_request_timeout;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_profile_image' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_acc_update_profile_image;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_update' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_sts_update;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_cfg_licensekey' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_cfg_licensekey;\r\n" +
                    "IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_util_shortenUrl' AND type=N'PC')" +
                    "    DROP PROCEDURE tweet_util_shortenUrl;" +
                    "\r\n                    IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fnc_dateconvert' AND type=N'FS')" +
                    "\r\n                        DROP FUNCTION tweet_fnc_dateconvert;" +
                    "\r\n                    IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fnc_urlEncode' AND type=N'FS')" +
                    "\r\n                        DROP FUNCTION tweet_fnc_urlEncode;" +
                    "\r\n                    IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fnc_httpformat' AND type=N'FS')" +
                    "\r\n                        DROP FUNCTION tweet_fnc_httpformat;";

                // All drops go in one batch, which is allowed because DROP statements, unlike
                // CREATE PROCEDURE and CREATE FUNCTION, need not stand alone in a batch. Each IF
                // EXISTS guard makes its drop a no-op on a first install; the 'PC' and 'FS' types
                // match CLR procedures and CLR scalar functions.
                runSQL(conn, sql_command);

                installLog("Removed any previous Tweet-SQL procedures");
                
                // Clean up Assemblies
                sql_command = "IF EXISTS(SELECT * FROM sys.assemblies WHERE name='Tweet-SQL')\r\n" +
                    "\t                    DROP ASSEMBLY [Tweet-SQL] \r\n" +
                    "                    IF EXISTS(SELECT * FROM sys.assemblies WHERE name='TweetLib')\r\n" +
                    "\t                    DROP ASSEMBLY [TweetLib];";
                // Assemblies are removed only after the modules above, and Tweet-SQL before
                // TweetLib, the reverse of the order they are created below; SQL Server refuses to
                // drop an assembly that a module or another assembly still references.
                runSQL(conn, sql_command);
                installLog("Removed any previous assemblies.");

                // Logged before the registration batch, so the forced repaint shows the message
                // while that slow step runs.
                installLog("Registering assemblies. Please wait...");
                // The registry value is used as a folder prefix with no separator added, so it
                // must end with a backslash: D:\app\ gives D:\app\Tweet-SQL.dll and
                // D:\app\resources\TweetLib.dll.
                string output_path = TweetLib.Tweet.tweetRegistryRead("install_location");

                // CREATE ASSEMBLY FROM a path makes the SQL Server service read the file, so the
                // path is resolved on the server machine under the service's account, not by this
                // program. TweetLib is created before Tweet-SQL in the same batch, and the
                // AUTHORIZATION line is a T-SQL comment, so the owner is the current user.
                // quoteLiteral keeps an apostrophe in the folder from ending the literal.
                sql_command = "CREATE ASSEMBLY [TweetLib]\r\n" +
                "                    -- AUTHORIZATION [dbo]\r\n" +
                "                    FROM '" + quoteLiteral(output_path) + "resources\\TweetLib.dll'\r\n" +
                "                    WITH PERMISSION_SET = UNSAFE;\r\n" +
                "                    CREATE ASSEMBLY [Tweet-SQL]\r\n" +
                "                    -- AUTHORIZATION [dbo]\r\n" +
                "                    FROM '" + quoteLiteral(output_path) + "Tweet-SQL.dll'\r\n" + 
                "                    WITH PERMISSION_SET = UNSAFE;";

                // An error here stops the install before any procedure exists; if TweetLib was
                // already created, the assembly drop step of a rerun removes it.
                runSQL(conn, sql_command);

                // Both assemblies now exist in the target database, so the EXTERNAL NAME bindings
                // below can resolve.
                installLog("Registered assemblies with SQL Server");

                // Each CREATE PROCEDURE is sent as its own batch because T-SQL requires it to be
                // the first statement in a batch. EXTERNAL NAME binds the procedure to a static
                // method as [assembly].[class].[method], and the SQL parameter list must match
                // that method's parameters in order and type. WITH EXECUTE AS CALLER runs the
                // method under the caller's permissions.
                sql_command = "CREATE PROCEDURE [tweet_acc_end_session]\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_acc_end_session]";

                // For each procedure the log line follows runSQL, so it appears only once the
                // statement succeeded.
                runSQL(conn, sql_command);
                installLog("Installed tweet_acc_end_session.");

                // An [xml] OUTPUT parameter corresponds to a by-reference parameter of the CLR
                // method and carries its result back to whoever calls the procedure.
                sql_command = "CREATE PROCEDURE [tweet_acc_rate_limit_status]\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_acc_rate_limit_status]";
                
                runSQL(conn,sql_command);
                installLog("Installed tweet_acc_rate_limit_status.");

                // The declared nvarchar length caps what the procedure accepts: SQL Server
                // truncates a longer argument to fit the parameter, so a 12-character value
                // reaches the method as its first 10 characters.
                sql_command = "CREATE PROCEDURE [tweet_acc_update_delivery_device]\r\n" +
                    "\t                @device [nvarchar](10),\r\n" +
                    "                    @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_acc_update_delivery_device]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_acc_update_delivery_device.");

                // OUT is the short form of OUTPUT; both declare the same kind of parameter.
                sql_command = "CREATE PROCEDURE [tweet_acc_update_location]\r\n" +
                    "\t                @location [nvarchar](50),\r\n" +
                    "\t                @xml [xml] OUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_acc_update_location]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_acc_update_location.");

                sql_command = "CREATE PROCEDURE [tweet_acc_verify_credentials]\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_acc_verify_credentials]";

                runSQL(conn, sql_command);

                installLog("Installed tweet_acc_verify_credentials.");


                sql_command = "CREATE PROCEDURE [tweet_acc_archive]\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_acc_archive]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_acc_archive.");

                // 4000 is the largest fixed length nvarchar allows, so this argument is capped
                // only by that limit.
                sql_command = "CREATE PROCEDURE [tweet_blk_create]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_blk_create]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_blk_create.");


                sql_command = "CREATE PROCEDURE [tweet_blk_destroy]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_blk_destroy]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_blk_destroy.");

                // A bigint parameter maps to a 64-bit integer in the CLR method, wide enough for
                // large numeric ids.
                sql_command = "CREATE PROCEDURE [tweet_fav_create]\r\n" +
                    "\t                @id [bigint],\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_fav_create]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_fav_create.");

                sql_command = "CREATE PROCEDURE [tweet_fav_destroy]\r\n" +
                    "\t                @id [bigint],\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_fav_destroy]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_fav_destroy.");

                // Takes two string inputs, the user and an optional string, ahead of the xml
                // output; their order here must follow the method's parameter order.
                sql_command = "CREATE PROCEDURE [tweet_fav_favourites]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @optional [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_fav_favourites]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_fav_favourites.");

                sql_command = "CREATE PROCEDURE [tweet_frd_create]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_frd_create]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_frd_create.");

                sql_command = "CREATE PROCEDURE [tweet_frd_destroy]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_frd_destroy]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_frd_destroy.");

                // Two user arguments, each up to 4000 characters, come before the output
                // parameter.
                sql_command = "CREATE PROCEDURE [tweet_frd_exists]\r\n" +
                    "\t                @user_a [nvarchar](4000),\r\n" +
                    "\t                @user_b [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_frd_exists]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_frd_exists.");

                sql_command = "CREATE PROCEDURE [tweet_hlp_downtime_schedule]\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_hlp_downtime_schedule]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_hlp_downtime_schedule.");

                sql_command = "CREATE PROCEDURE [tweet_hlp_test]\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_hlp_test]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_hlp_test");

                sql_command = "CREATE PROCEDURE [tweet_msg_destroy]\r\n" +
                    "\t                @id [bigint],\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_msg_destroy]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_msg_destroy.");

                sql_command = "CREATE PROCEDURE [tweet_msg_direct_messages]\r\n" +
                    "\t                @optional [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_msg_direct_messages]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_msg_direct_messages.");

                // @message is capped at 140 characters, so longer text is cut at the parameter
                // boundary before the method sees it.
                sql_command = "CREATE PROCEDURE [tweet_msg_new]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @message [nvarchar](140),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_msg_new]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_msg_new.");

                sql_command = "CREATE PROCEDURE [tweet_msg_sent]\r\n" +
                    "\t                @optional [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_msg_sent]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_msg_sent.");

                sql_command = "CREATE PROCEDURE [tweet_not_follow]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_not_follow]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_not_follow.");

                sql_command = "CREATE PROCEDURE [tweet_not_leave]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_not_leave]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_not_leave.");

                // The extra spaces before the tab are plain whitespace inside the statement and
                // don't change it.
                sql_command = "CREATE PROCEDURE [tweet_sts_destroy]\r\n" +
                    "\t                @status_id [bigint],\r\n" +
                    "   \t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_sts_destroy]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_sts_destroy.");

                sql_command = "CREATE PROCEDURE [tweet_sts_friends_timeline]\r\n" +
                    "\t                @optional [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_sts_friends_timeline]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_sts_friends_timeline.");

                sql_command = "CREATE PROCEDURE [tweet_sts_public_timeline]\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_sts_public_timeline]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_sts_public_timeline.");

                sql_command = "CREATE PROCEDURE [tweet_sts_replies]\r\n" +
                    "\t                @optional [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_sts_replies]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_sts_replies.");

                sql_command = "CREATE PROCEDURE [tweet_sts_show]\r\n" +
                    "\t                @status_id [bigint],\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_sts_show]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_sts_show.");

                sql_command = "CREATE PROCEDURE [tweet_sts_update]\r\n" +
                    "\t                @status [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[TweetSQL].[tweet_sts_update]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_sts_update.");

                sql_command = "CREATE PROCEDURE [tweet_sts_user_timeline]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @optional [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_sts_user_timeline]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_sts_user_timeline.");

                sql_command = "CREATE PROCEDURE [tweet_usr_featured]\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_usr_featured]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_usr_featured.");

                sql_command = "CREATE PROCEDURE [tweet_usr_followers]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @optional [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_usr_followers]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_usr_followers.");

                sql_command = "CREATE PROCEDURE [tweet_usr_friends]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @optional [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_usr_friends]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_usr_friends.");

                sql_command = "CREATE PROCEDURE [tweet_usr_show]\r\n" +
                    "\t                @user_id_or_nick [nvarchar](4000),\r\n" +
                    "\t                @optional [nvarchar](4000),\r\n" +
                    "\t                @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_usr_show]";

                runSQL(conn,sql_command);
                installLog("Installed tweet_usr_show.");

                // Configuration procedures such as this one declare no OUTPUT parameter; they only
                // pass input values to the method.
                sql_command = "CREATE PROCEDURE [tweet_cfg_loginDetails]\r\n" +
                    "\t                @username_or_email [nvarchar] (4000),\r\n" +
                    "\t                @password [nvarchar] (4000)\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_cfg_loginDetails]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_cfg_loginDetails.");


                // INTEGER maps to a 32-bit integer parameter in the CLR method.
                sql_command = "CREATE PROCEDURE [tweet_cfg_http_request_timeout]\r\n" +
                    "\t                @milliSeconds INTEGER\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_cfg_http_request_timeout]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_cfg_http_request_timeout.");


                sql_command = "CREATE PROCEDURE [tweet_cfg_resultset_send]\r\n" +
                    "\t                @resultset_send INTEGER\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_cfg_resultset_send]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_cfg_resultset_send.");

                sql_command = "CREATE PROCEDURE [tweet_cfg_no_type_array]\r\n" +
                    "\t                @no_type_array INTEGER\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_cfg_no_type_array]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_cfg_no_type_array.");


                sql_command = "CREATE PROCEDURE [tweet_cfg_licensekey]\r\n" +
                    "\t                @license_key NVARCHAR(100)\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_cfg_licensekey]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_cfg_licensekey");


                // The sog procedures cap the user argument at 100 characters, not 4000 as the
                // other user arguments do.
                sql_command = "CREATE PROCEDURE [tweet_sog_followers]\r\n" +
                    "\t                @user_id_or_nick NVARCHAR(100),\r\n" +
                    "                    @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_sog_followers]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_sog_followers");

                sql_command = "CREATE PROCEDURE [tweet_sog_friends]\r\n" +
                    "\t                @user_id_or_nick NVARCHAR(100),\r\n" +
                    "                    @xml [xml] OUTPUT\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_sog_friends]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_sog_friends");


                // Unlike tweet_sog_followers, this one declares no @xml OUTPUT parameter, so its
                // parameter list ends after the single input.
                sql_command = "CREATE PROCEDURE [tweet_sog_followersTable]\r\n" +
                    "\t                @user_id_or_nick NVARCHAR(100)\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_sog_followersTable]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_sog_followersTable");

                sql_command = "CREATE PROCEDURE [tweet_sog_friendsTable]\r\n" +
                    "\t                @user_id_or_nick NVARCHAR(100)\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS\r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_sog_friendsTable]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_sog_friendsTable");


                // CREATE FUNCTION must also be alone in its batch. The RETURNS type must match the
                // CLR method's return type, and the function is scalar, which is the 'FS' type
                // checked in the drop list.
                sql_command = "CREATE FUNCTION [tweet_fnc_dateconvert](@datetime [nvarchar](50))\r\n" +
                    "                    RETURNS [datetime] \r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS \r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[UserDefinedFunctions].[tweet_fnc_dateconvert]";
                installLog("Installed tweet_fnc_dateconvert");

                runSQL(conn,sql_command);

                // Input is capped at 100 characters and the returned value at 1000.
                sql_command = "CREATE FUNCTION [tweet_fnc_urlEncode](@val [nvarchar](100))\r\n" +
                    "                    RETURNS [NVARCHAR] (1000)\r\n" +
                    "                    WITH EXECUTE AS CALLER\r\n" +
                    "                    AS \r\n" +
                    "                    EXTERNAL NAME [Tweet-SQL].[UserDefinedFunctions].[tweet_fnc_urlEncode]";
                installLog("Installed tweet_fnc_urlEncode");

                runSQL(conn,sql_command);

                sql_command = "CREATE FUNCTION [tweet_fnc_httpformat](@datetime [datetime])\r\n" +
                    "                        RETURNS [nvarchar](200) WITH EXECUTE AS CALLER\r\n" +
                    "                        AS \r\n" +
                    "                        EXTERNAL NAME [Tweet-SQL].[UserDefinedFunctions].[tweet_fnc_httpformat]";
                installLog("Installed tweet_fnc_httpformat");

                runSQL(conn, sql_command);

                // Five colour strings and the xml output, in this order; the order must match the
                // CLR method's parameters, and callers may pass them by position or by these
                // names.
                sql_command = "CREATE PROCEDURE [tweet_acc_update_profile_colors]\r\n" +
                    "\t                    @profile_background_color [nvarchar](4000),\r\n" +
                    "\t                    @profile_text_color [nvarchar](4000),\r\n" +
                    "\t                    @profile_link_color [nvarchar](4000),\r\n" +
                    "\t                    @profile_sidebar_fill_color [nvarchar](4000),\r\n" +
                    "\t                    @profile_sidebar_border_color [nvarchar](4000),\r\n" +
                    "\t                    @xml [xml] OUTPUT\r\n" +
                    "                        WITH EXECUTE AS CALLER\r\n" +
                    "                        AS\r\n" +
                    "                        EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_acc_update_profile_colors]";
                runSQL(conn, sql_command);
                installLog("Installed tweet_acc_update_profile_colors");


                // Five profile strings, each up to 4000 characters, then the xml output.
                sql_command = "CREATE PROCEDURE [tweet_acc_update_profile]\r\n" +
                    "\t                    @name [nvarchar](4000),\r\n" +
                    "\t                    @email [nvarchar](4000),\r\n" +
                    "\t                    @profile_url [nvarchar](4000),\r\n" +
                    "\t                    @location [nvarchar](4000),\r\n" +
                    "\t                    @description [nvarchar](4000),\r\n" +
                    "\t                    @xml [xml] OUTPUT\r\n" +
                    "                        WITH EXECUTE AS CALLER\r\n" +
                    "                        AS\r\n" +
                    "                        EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_acc_update_profile]";
                runSQL(conn, sql_command);
                installLog("Installed tweet_acc_update_profile");


                sql_command = "CREATE PROCEDURE [tweet_src_search]\r\n" +
                    "\t                    @query [nvarchar](4000),\r\n" +
                    "\t                    @optional [nvarchar](4000),\r\n" +
                    "\t                    @xml [xml] OUTPUT\r\n" +
                    "                        WITH EXECUTE AS CALLER\r\n" +
                    "                        AS\r\n" +
                    "                        EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_src_search]";

                runSQL(conn, sql_command);
                installLog("Installed tweet_src_search");

                // Returns its result through the @short_url string OUTPUT parameter rather than an
                // xml value.
                sql_command = "CREATE PROCEDURE [tweet_util_shortenUrl]\r\n" +
                    "\t                    @long_url [nvarchar](4000),\r\n" +
                    "\t                    @short_url [nvarchar](4000) OUTPUT\r\n" +
                    "                        WITH EXECUTE AS CALLER\r\n" +
                    "                        AS\r\n" +
                    "                        EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_util_shortenUrl]";
                runSQL(conn, sql_command);

                installLog("Installed tweet_util_shortenUrl");

                sql_command = "CREATE PROCEDURE [tweet_acc_update_profile_image]\r\n" +
                    "\t                    @image_path [nvarchar](4000),\r\n" +
                    "\t                    @xml [xml] OUTPUT\r\n" +
                    "                        WITH EXECUTE AS CALLER\r\n" +
                    "                        AS\r\n" +
                    "                        EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_acc_update_profile_image]";
                runSQL(conn, sql_command);
                installLog("Installed tweet_acc_update_profile_image");

                sql_command = "CREATE PROCEDURE [tweet_acc_update_profile_background_image]\r\n" +
                    "\t                    @image_path [nvarchar](4000),\r\n" +
                    "\t                    @xml [xml] OUTPUT\r\n" +
                    "                        WITH EXECUTE AS CALLER\r\n" +
                    "                        AS\r\n" +
                    "                        EXTERNAL NAME [Tweet-SQL].[StoredProcedures].[tweet_acc_update_profile_background_image]";
                runSQL(conn, sql_command);
                installLog("Installed tweet_acc_update_profile_background_image");

                // The separator lines mark the end of the run in the log box and in any saved log
                // file.
                installLog("-------------------------------------------------------------------------");
                installLog("-------------------------------------------------------------------------");
                installLog("Finished installing Tweet-SQL in [" + database + "].");

                // Re-enabling the button with the new caption turns its next click into a close
                // through the else branch of installBtn_Click.
                installBtn.Enabled = true;
                installBtn.Text = "Finish";

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Executes one batch and ignores any result; every call passes the conn field.
        /// ExecuteNonQuery throws a SqlException on a server error, which is how a failing
        /// statement stops installTweetSQL.
        /// </summary>
        private void runSQL(SqlConnection conn, string sql_command)
        {


            // A new command object per batch, so the timeout and text of one call don't carry over
            // to the next.
            SqlCommand sqlCreate = new SqlCommand(sql_command);

            // Increasing time-out
            sqlCreate.CommandTimeout = 240;
            // The command runs on the caller's connection and session, so earlier USE statements
            // decide which database it affects.
            sqlCreate.Connection = conn;
            // The count of affected rows it returns is not used.
            sqlCreate.ExecuteNonQuery();
        }

        /// <summary>
        /// Appends one line to the log box and keeps the newest line in view.
        /// </summary>
        private void installLog(string message)
        {
            // Starts with Environment.NewLine, so the first entry lands on the line after the
            // initial message; the whole text is reassigned on each call.
            installMessages.Text = installMessages.Text + Environment.NewLine + message; 
            // Putting the caret at the end and calling ScrollToCaret scrolls the multiline box
            // down to the last line.
            installMessages.SelectionStart = installMessages.Text.Length;
            installMessages.ScrollToCaret();
            // Refresh repaints the box at once; without it the blocked UI thread would show
            // nothing until installTweetSQL returned.
            installMessages.Refresh();
        }

        

        /// <summary>
        /// Runs however the form closes: Cancel, Finish, Esc or the window's close box.
        /// </summary>
        private void Form2_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Form1 is enabled unconditionally, so it is usable again even if it was disabled
            // before this form opened.
            Form1.Enabled = true;
            // Returns keyboard input to the owner form.
            Form1.Focus();
        }

        /// <summary>
        /// Writes the current log text to a text file chosen by the user; any error is shown in a
        /// message box and nothing else changes.
        /// </summary>
        private void saveLogBtn_Click(object sender, EventArgs e)
        {

            try
            {

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                // The default name has no extension; DefaultExt adds .txt when the user types a
                // name without one.
                saveFileDialog.FileName = "tweetsql_install";
                saveFileDialog.DefaultExt = "txt";
                saveFileDialog.Filter = "Text files (*.txt)|*.txt";

                // Nothing is written if the dialog is cancelled.
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    string file = saveFileDialog.FileName;

                    // A StreamWriter built from a path creates the file or overwrites an existing
                    // one, and the using block flushes and closes it even if a write throws.
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(file))
                    {
                        // DateTime.Now is local time, formatted with the current culture.
                        writer.WriteLine("Install Log for Tweet-SQL: " + DateTime.Now);
                        writer.WriteLine("----------------------------------------------");
                        // WriteLine of a newline writes two line breaks, leaving one blank line
                        // between the header and the log text.
                        writer.WriteLine(Environment.NewLine);
                        // Write, not WriteLine, so the file ends exactly where the log ends; the
                        // text includes the initial message and any error line appended by
                        // installBtn_Click.
                        writer.Write(installMessages.Text);
                    }
                }
            }
            catch (Exception ex)
            {
                // Shown without an owner window, unlike the install error in installBtn_Click.
                MessageBox.Show("Error: " + ex.Message);
            }

        }
    }
}
