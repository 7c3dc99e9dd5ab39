/*
 * Reads server, login, password and database from this window, opens a SQL Server connection with
 * them, then hands the open connection to the install or the remove dialog. If opening fails, the
 * error is shown and no dialog opens. While a dialog is up this window is disabled, and the
 * connection lives until the dialog closes.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace Tweet_SQL_Config
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        private void installBtn_Click(object sender, EventArgs e)
        {
            SqlConnection conn = openConnection();
            if (conn != null)
                showDialog(new Form2(this, conn, "Connected to " + serverTxt.Text + ". Click 'Install' to install Tweet-SQL in ["
                    + databaseTxt.Text + "].", databaseTxt.Text), conn);
        }

        private void removeBtn_Click(object sender, EventArgs e)
        {
            SqlConnection conn = openConnection();
            if (conn != null)
                showDialog(new remove(this, conn, databaseTxt.Text, disableCLRChk.Checked), conn);
        }

        /// <summary>
        /// Opens a connection with SQL Server authentication, or shows why it failed and returns null.
        /// </summary>
        private SqlConnection openConnection()
        {
            // No database is set, so the connection opens in the login's default database; the
            // dialogs are given the database name separately.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = serverTxt.Text;
            builder.UserID = loginTxt.Text;
            builder.Password = passwordTxt.Text;
            SqlConnection conn = new SqlConnection(builder.ConnectionString);
            try
            {
                conn.Open();
                return conn;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error");
                return null;
            }
        }

        /// <summary>
        /// The dialog enables this window again when it closes; the connection is closed then too.
        /// </summary>
        private void showDialog(Form dialog, SqlConnection conn)
        {
            this.Enabled = false;
            // Show is modeless and returns at once, so the connection has to stay open until this
            // handler closes it.
            dialog.FormClosed += delegate { conn.Close(); };
            dialog.Show(this);
        }
    }
}
