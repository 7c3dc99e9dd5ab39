/*
 * Tests the configuration program's install, remove and startup paths end to end by driving its
 * forms directly. Each test fills Form1's private controls through reflection and clicks its
 * buttons, then reads the owned dialog that opens. Message boxes and save dialogs are modal and
 * block the clicking thread, so answer runs the click while a WinForms timer on that same thread
 * closes the box or fills in the save path. The constructor copies the assemblies into a fresh
 * install folder and records that folder in the registry before every test.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TweetLib;
using Tweet_SQL_Config;
using Xunit;

/// <summary>
/// Drives the config program's windows under Xvfb against stubs/SqlServer, as a user would.
/// </summary>
[Collection("stand-ins")]
public class ConfigTests
{
    /// <summary>
    /// The trailing separator is needed because the paths below are built by plain concatenation,
    /// such as installLocation + "resources".
    /// </summary>
    readonly string installLocation = Path.Combine(Host.Folder, "install") + Path.DirectorySeparatorChar;

    public ConfigTests()
    {
        // The product's setup lays out install_location like this.
        Directory.CreateDirectory(installLocation + "resources");
        // The assemblies under test are taken from beside the test binary. Overwrite is set to
        // true so that the constructor, which runs again for every test, can copy over the files
        // the previous test left.
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        File.Copy(Path.Combine(bin, "Tweet-SQL.dll"), installLocation + "Tweet-SQL.dll", true);
        File.Copy(Path.Combine(bin, "TweetLib.dll"), installLocation + "resources/TweetLib.dll", true);
        // Host points the registry at its own folder, so the installer reads this install folder
        // and no other.
        Tweet.tweetRegistryWrite("install_location", installLocation);
    }

    [Fact]
    public void InstallLogsEveryStepAndReinstallsOverItself()
    {
        // On the second pass the install runs over a database that already holds everything the
        // first pass created, and it must still log every step.
        for (int run = 0; run < 2; run++)
        {
            string log = install("tweetdb");
            Assert.Contains("Set TRUSTWORTHY option", log);
            Assert.Contains("Registered assemblies with SQL Server", log);
            Assert.Contains("Installed tweet_sts_update.", log);
            Assert.Contains("Installed tweet_acc_update_profile_background_image", log);
            // EndsWith rather than Contains: the finishing line must be the last one logged, so no
            // error can follow it.
            Assert.EndsWith("Finished installing Tweet-SQL in [tweetdb].", log);
        }
        string saved = Path.Combine(Host.Folder, "install.txt");
        // A third install is made through the dialog itself, because install() never reaches the
        // save-log button.
        Form1 form1 = open("pw", false);
        Form2 form2 = dialog<Form2>(form1, "installBtn");
        click(form2, "installBtn");
        answer(() => click(form2, "saveLogBtn"), saved);
        Assert.Contains("Finished installing Tweet-SQL in [tweetdb].", File.ReadAllText(saved));
        form2.Close();
        form1.Close();
    }

    [Fact]
    public void FailedStepStopsTheInstallWithTheServersError()
    {
        // The registry now names a folder into which nothing was copied, so the first step that
        // loads TweetLib.dll fails.
        Tweet.tweetRegistryWrite("install_location", Path.Combine(Host.Folder, "missing") + Path.DirectorySeparatorChar);
        Form1 form1 = open("pw", false);
        Form2 form2 = dialog<Form2>(form1, "installBtn");
        // The text of the message box is captured and compared with the end of the log, which
        // repeats it after "Error: ".
        string shown = answer(() => click(form2, "installBtn"));
        string log = field<TextBox>(form2, "installMessages").Text;
        Assert.Contains("TweetLib.dll", shown);
        Assert.EndsWith("Error: " + shown, log);
        Assert.DoesNotContain("Registered assemblies", log);
        // A failed install leaves the install button disabled, yet closing the dialog still
        // enables Form1 again.
        Assert.False(field<Button>(form2, "installBtn").Enabled);
        form2.Close();
        Assert.True(form1.Enabled);
        form1.Close();
    }

    [Fact]
    public void UnknownDatabaseAndWrongPasswordShowTheServersError()
    {
        // An unknown database fails at the first alter database step, and the log ends with the
        // server's own message.
        Assert.EndsWith("alter database 'nodb', the database does not exist, or the database is not in a state that allows access checks.", install("nodb"));
        Form1 form1 = open("wrong", false);
        // A wrong password fails at Form1's own connection, before any Form2 is created, so Form1
        // owns no Form2 afterwards.
        Assert.Contains("Login failed for user 'sa'.", answer(() => click(form1, "installBtn")));
        Assert.Empty(form1.OwnedForms.OfType<Form2>());
        form1.Close();
    }

    [Fact]
    public void RemoveDropsEverythingAndDisablesSqlclrWhenAsked()
    {
        // The first pass leaves SQLCLR enabled and the second asks for it to be disabled. Only the
        // second log ends with that step.
        foreach (bool disable in new[] { false, true })
        {
            install("tweetdb");
            Form1 form1 = open("pw", disable);
            remove removeForm = dialog<remove>(form1, "removeBtn");
            click(removeForm, "removeBtn");
            string log = field<TextBox>(removeForm, "textBox1").Text;
            Assert.Contains("Removed assemblies from database.", log);
            Assert.Equal(disable, log.EndsWith("SQLCLR Disabled"));
            // The flag goes into the file name, as "removeFalse.txt" and "removeTrue.txt", so the
            // two passes keep separate files.
            string saved = Path.Combine(Host.Folder, "remove" + disable + ".txt");
            answer(() => click(removeForm, "btnSave"), saved);
            Assert.EndsWith(log, File.ReadAllText(saved));
            // Form1 must be enabled again after this second click on the same button, so the click
            // ends the finished dialog.
            click(removeForm, "removeBtn");
            Assert.True(form1.Enabled);
            form1.Close();
        }
    }

    [Fact]
    public void StartRunsTheFirstRunCheckThenOpensTheMainWindow()
    {
        // This points the per-user config folder at the test folder, so the first-run marker file
        // lands where the assertion below looks for it.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Host.Folder, "config"));
        // The key is stored beforehand, and the final assertion checks that the first-run check
        // left it unchanged.
        Tweet.tweetRegistryWrite("license_key", "1234567890");
        Tweet.tweetRegistryWrite("tweet_sql_version", "2.0");
        bool opened = false;
        int ticks = 0;
        // The entry point runs a message loop that blocks. This timer ticks on the same thread, at
        // the default 100 ms, and closes every Form1 it sees. After 100 ticks, about ten seconds,
        // it ends the loop with ExitThread, so a window that never opens cannot hang the test.
        Timer timer = new Timer();
        timer.Tick += delegate
        {
            if (++ticks > 100)
                Application.ExitThread();
            // OpenForms is copied first, because closing a form changes that collection while it
            // is being iterated.
            foreach (Form1 form1 in new ArrayList(Application.OpenForms).OfType<Form1>())
            {
                opened = form1.Visible;
                form1.Close();
            }
        };
        timer.Start();
        // This invokes the program's Main as a launch would, and it returns once the loop started
        // there exits.
        typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
        timer.Stop();
        Assert.True(opened);
        // The marker is written, and no trial key, since the licensing stand-in refuses.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(Host.Folder, "config"), "*tweetsql_v2.0", SearchOption.AllDirectories));
        Assert.Equal("1234567890", Tweet.tweetRegistryRead("license_key"));
    }

    /// <summary>
    /// Installs through Form1 and Form2 and returns Form2's log; Finish, or Cancel after an error,
    /// closes the dialog and Form1 is usable again.
    /// </summary>
    static string install(string database)
    {
        Form1 form1 = open("pw", false, database);
        Form2 form2 = dialog<Form2>(form1, "installBtn");
        answer(() => click(form2, "installBtn"));
        string log = field<TextBox>(form2, "installMessages").Text;
        // A successful install leaves installBtn enabled, and clicking it then closes the dialog.
        // After an error the button is disabled, so cancelBtn closes the dialog instead.
        click(form2, field<Button>(form2, "installBtn").Enabled ? "installBtn" : "cancelBtn");
        Assert.True(form1.Enabled);
        form1.Close();
        return log;
    }

    static Form1 open(string password, bool disableClr, string database = "tweetdb")
    {
        Form1 form1 = new Form1();
        form1.Show();
        // "host,port" is how SQL Server connection strings name a port. The port is the one Host
        // gave the SQL Server stub.
        field<TextBox>(form1, "serverTxt").Text = "127.0.0.1," + Host.SqlPort;
        field<TextBox>(form1, "loginTxt").Text = "sa";
        field<TextBox>(form1, "passwordTxt").Text = password;
        field<TextBox>(form1, "databaseTxt").Text = database;
        field<CheckBox>(form1, "disableCLRChk").Checked = disableClr;
        return form1;
    }

    static T dialog<T>(Form1 form1, string button) where T : Form
    {
        click(form1, button);
        // The owner is disabled while its dialog is open. Single fails if Form1 owns no dialog of
        // type T, or more than one.
        Assert.False(form1.Enabled);
        return form1.OwnedForms.OfType<T>().Single();
    }

    static void click(Form form, string button)
    {
        field<Button>(form, button).PerformClick();
    }

    static T field<T>(object form, string name)
    {
        // This reads a private instance field by name. A misspelled name makes GetField return
        // null, so the call throws NullReferenceException.
        return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    /// <summary>
    /// Runs action while a timer answers the modal dialog that it opens: a message box is closed
    /// and its text returned; a save dialog saves to path.
    /// </summary>
    static string answer(Action action, string path = null)
    {
        string text = null;
        Timer timer = new Timer();
        timer.Interval = 100;
        timer.Tick += delegate
        {
            foreach (Form form in new ArrayList(Application.OpenForms))
            {
                // Any open form with a private msgbox_text field is treated as a message box. Its
                // text is kept, and the form is closed so that action can return.
                FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (message != null)
                {
                    text = (string)message.GetValue(form);
                    form.Close();
                }
                else if (form.GetType().Name == "DialogForm")
                {
                    // In the save dialog, the combo box prefilled with a name starting "tweetsql"
                    // is the file-name box. Its text is replaced by path before Save is clicked.
                    form.Controls.OfType<ComboBox>().First(box => box.Text.StartsWith("tweetsql")).Text = path;
                    form.Controls.OfType<Button>().First(button => button.Text == "Save").PerformClick();
                }
            }
        };
        timer.Start();
        action();
        timer.Stop();
        // This is null when no message box appeared, and the last box's text when several did.
        return text;
    }
}
