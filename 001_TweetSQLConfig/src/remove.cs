/*
 * Removes the Tweet-SQL objects from a SQL Server database through a small dialog. Clicking Remove
 * runs the steps in order on the caller's connection: switch to the chosen database, drop the CLR
 * procedures and functions, drop the assemblies, and optionally turn off SQLCLR. Each step appends
 * a line to the read-only text box, which doubles as the log that Save Log writes to a text file.
 * The Remove button's caption records progress: once it reads "Finish", the next click only closes
 * the dialog, and closing always hands focus back to the owner form.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.IO;

namespace Tweet_SQL_Config
{
    public partial class remove : Form
    {
        /// <summary>
        /// Owner form, re-enabled and focused when this dialog closes.
        /// </summary>
        private Form Form1;
        /// <summary>
        /// Connection supplied by the caller and shared by every runSQL call; it must already be
        /// open, since ExecuteNonQuery throws on a closed connection.
        /// </summary>
        private SqlConnection conn;
        /// <summary>
        /// When true, a successful removal ends by switching SQLCLR off for the whole server
        /// instance.
        /// </summary>
        private Boolean disableSQLCLR;
        /// <summary>
        /// Name of the target database, bracket-quoted by useDatabase before use.
        /// </summary>
        private string database;

        /// <summary>
        /// Only stores the arguments; no SQL runs until Remove is clicked.
        /// </summary>
        public remove(Form owner, SqlConnection conn, string database, bool disableSQLCLR)
        {
            InitializeComponent();
            Form1 = owner;
            this.conn = conn;
            this.database = database;
            this.disableSQLCLR = disableSQLCLR;
        }

        /// <summary>
        /// Runs however the dialog closes (Cancel, Finish or the window's close box), so the owner
        /// never stays disabled.
        /// </summary>
        void remove_FormClosed(object sender, FormClosedEventArgs e)
        {
            Form1.Enabled = true;
            Form1.Focus();
        }
        
        private void cancelBtn_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void removeBtn_Click(object sender, EventArgs e)
        {
            // The caption doubles as the completion flag; it is set to "Finish" only after every
            // step below has succeeded.
            if (removeBtn.Text == "Finish")
            {
                this.Close();
                return;
            }

            // The steps run as separate batches with no transaction, so a failure leaves earlier
            // steps applied. Every DROP is guarded by IF EXISTS, so clicking Remove again simply
            // retries.
            try
            {
                // USE must come first because it changes the session's current database, and the
                // unqualified DROP statements then act there.
                useDatabase();
                // Procedures and functions are dropped before the assemblies because SQL Server
                // refuses to drop an assembly that CLR objects still reference.
                removeProcedures();
                removeAssemblies();
                // Cancel is disabled once the objects are gone. If disableCLR then throws, it
                // stays disabled while Remove still reads "Remove".
                cancelBtn.Enabled = false;
                if (disableSQLCLR)
                    disableCLR();
                removeBtn.Text = "Finish";
            }
            catch (Exception ex)
            {
                // Any SqlException or other error from a step lands here; the caption is not
                // changed, so the user can retry.
                MessageBox.Show(this, ex.Message, "Error");
            }
        }
        
        private void removeProcedures()
        {
            // Type 'PC' in sys.objects marks a CLR stored procedure and 'FS' a CLR scalar
            // function, so each check matches only objects of that kind. All drops go to the
            // server as one batch.
            string sql_command =
                @"IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_usr_show' AND type=N'PC')    DROP PROCEDURE tweet_usr_show;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_usr_featured' AND type=N'PC')    DROP PROCEDURE tweet_usr_featured;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_blk_destroy' AND type=N'PC')    DROP PROCEDURE tweet_blk_destroy;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_verify_credentials' AND type=N'PC')    DROP PROCEDURE tweet_acc_verify_credentials;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_end_session' AND type=N'PC')    DROP PROCEDURE tweet_acc_end_session;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_msg_sent' AND type=N'PC')    DROP PROCEDURE tweet_msg_sent;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_location' AND type=N'PC')    DROP PROCEDURE tweet_acc_update_location;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_archive' AND type=N'PC')    DROP PROCEDURE tweet_acc_archive;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_msg_direct_messages' AND type=N'PC')    DROP PROCEDURE tweet_msg_direct_messages;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_hlp_test' AND type=N'PC')    DROP PROCEDURE tweet_hlp_test;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_frd_destroy' AND type=N'PC')    DROP PROCEDURE tweet_frd_destroy;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_cfg_resultset_send' AND type=N'PC')    DROP PROCEDURE tweet_cfg_resultset_send;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_blk_create' AND type=N'PC')    DROP PROCEDURE tweet_blk_create;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_hlp_downtime_schedule' AND type=N'PC')    DROP PROCEDURE tweet_hlp_downtime_schedule;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_delivery_device' AND type=N'PC')    DROP PROCEDURE tweet_acc_update_delivery_device;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_user_timeline' AND type=N'PC')    DROP PROCEDURE tweet_sts_user_timeline;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sog_friends' AND type=N'PC')    DROP PROCEDURE tweet_sog_friends;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_profile_background_image' AND type=N'PC')    DROP PROCEDURE tweet_acc_update_profile_background_image;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_not_leave' AND type=N'PC')    DROP PROCEDURE tweet_not_leave;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_frd_exists' AND type=N'PC')    DROP PROCEDURE tweet_frd_exists;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_frd_create' AND type=N'PC')    DROP PROCEDURE tweet_frd_create;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_profile_colors' AND type=N'PC')    DROP PROCEDURE tweet_acc_update_profile_colors;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_profile' AND type=N'PC')    DROP PROCEDURE tweet_acc_update_profile;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_rate_limit_status' AND type=N'PC')    DROP PROCEDURE tweet_acc_rate_limit_status;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fav_destroy' AND type=N'PC')    DROP PROCEDURE tweet_fav_destroy;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_cfg_loginDetails' AND type=N'PC')    DROP PROCEDURE tweet_cfg_loginDetails;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_friends_timeline' AND type=N'PC')    DROP PROCEDURE tweet_sts_friends_timeline;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sog_followersTable' AND type=N'PC')    DROP PROCEDURE tweet_sog_followersTable;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_msg_new' AND type=N'PC')    DROP PROCEDURE tweet_msg_new;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fav_favourites' AND type=N'PC')    DROP PROCEDURE tweet_fav_favourites;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_usr_followers' AND type=N'PC')    DROP PROCEDURE tweet_usr_followers;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_show' AND type=N'PC')    DROP PROCEDURE tweet_sts_show;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_replies' AND type=N'PC')    DROP PROCEDURE tweet_sts_replies;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_destroy' AND type=N'PC')    DROP PROCEDURE tweet_sts_destroy;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sog_friendsTable' AND type=N'PC')    DROP PROCEDURE tweet_sog_friendsTable;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_not_follow' AND type=N'PC')    DROP PROCEDURE tweet_not_follow;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_msg_destroy' AND type=N'PC')    DROP PROCEDURE tweet_msg_destroy;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_cfg_no_type_array' AND type=N'PC')    DROP PROCEDURE tweet_cfg_no_type_array;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sog_followers' AND type=N'PC')    DROP PROCEDURE tweet_sog_followers;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_public_timeline' AND type=N'PC')    DROP PROCEDURE tweet_sts_public_timeline;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fav_create' AND type=N'PC')    DROP PROCEDURE tweet_fav_create;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_usr_friends' AND type=N'PC')    DROP PROCEDURE tweet_usr_friends;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_src_search' AND type=N'PC')    DROP PROCEDURE tweet_src_search;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_cfg_http_request_timeout' AND type=N'PC')    DROP PROCEDURE tweet_cfg_http_request_timeout;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_acc_update_profile_image' AND type=N'PC')    DROP PROCEDURE tweet_acc_update_profile_image;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_sts_update' AND type=N'PC')    DROP PROCEDURE tweet_sts_update;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_cfg_licensekey' AND type=N'PC')    DROP PROCEDURE tweet_cfg_licensekey;
IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_util_shortenUrl' AND type=N'PC')    DROP PROCEDURE tweet_util_shortenUrl;
                    IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fnc_dateconvert' AND type=N'FS')
                        DROP FUNCTION tweet_fnc_dateconvert;
                    IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fnc_urlEncode' AND type=N'FS')
                        DROP FUNCTION tweet_fnc_urlEncode;
                    IF EXISTS (SELECT * FROM sys.objects WHERE name = N'tweet_fnc_httpformat' AND type=N'FS')
                        DROP FUNCTION tweet_fnc_httpformat;";
            runSQL(conn, sql_command);
            installLog("Removed Tweet-SQL procedures");
        }

        private void removeAssemblies() {
            // Assemblies are dropped in the order listed, so an assembly that another one
            // references must come after it.
            string sql_command =
                @"IF EXISTS(SELECT * FROM sys.assemblies WHERE name='Tweet-SQL')
	                    DROP ASSEMBLY [Tweet-SQL] 
                    IF EXISTS(SELECT * FROM sys.assemblies WHERE name='TweetLib')
	                    DROP ASSEMBLY [TweetLib];";
            runSQL(conn, sql_command);

            installLog("Removed assemblies from database.");
            
        }
        
        /// <summary>
        /// Creates a fresh command on the given connection for each batch. Server errors surface as
        /// exceptions that reach the caller's catch block.
        /// </summary>
        private void runSQL(SqlConnection conn, string sql_command)
        {
            SqlCommand cmd = new SqlCommand(sql_command);
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
        }

        private void installLog(string message)
        {
            // Prepends a line break, so each message starts on a new line below the existing text,
            // including the initial prompt.
            textBox1.Text = textBox1.Text + Environment.NewLine + message;
        }

        private void disableCLR()
        {
            // sp_configure only stages the new value, and RECONFIGURE makes it take effect. The
            // setting is instance-wide, so it affects every database on the server.
            string tsql = "EXEC sp_configure 'clr enabled' , '0'; RECONFIGURE;";
            runSQL(conn, tsql);
            installLog("SQLCLR Disabled");
        }

        private void useDatabase()
        {
            // Any ']' in the name is doubled so it cannot end the bracketed identifier, e.g. a]b
            // becomes USE [a]]b]. A null name becomes an empty one.
            string tsql = "USE [" + (this.database ?? "").Replace("]", "]]") + "]";
            runSQL(conn, tsql);
            // The log shows the name as given, without the escaping.
            installLog("Using Database [" + this.database + "]");
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                // With DefaultExt, the suggested file becomes tweetsql_uninstall.txt.
                saveFileDialog1.FileName = @"tweetsql_uninstall";
                saveFileDialog1.DefaultExt = "txt";
                saveFileDialog1.Filter = "Text files (*.txt)|*.txt";

                if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    String filePath = saveFileDialog1.FileName;

                    // StreamWriter replaces any existing file at that path rather than appending
                    // to it.
                    using (StreamWriter sw = new StreamWriter(filePath))
                    {
                        sw.WriteLine("Removal Log for Tweet-SQL: " + DateTime.Now);
                        sw.WriteLine("----------------------------------------------");
                        // WriteLine of a newline string writes two line breaks, leaving a blank
                        // line between the header and the log.
                        sw.WriteLine(Environment.NewLine);
                        sw.Write(textBox1.Text);
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers dialog and file-writing errors alike. The message box has no owner,
                // unlike the one used for removal errors.
                MessageBox.Show("Error: " + ex.Message);
            }
        }
    }
}
