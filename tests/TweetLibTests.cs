/*
 * Tests the behaviour every procedure shares: stored settings, the credentials and timeout carried
 * by each request, HTTP errors, and the three result modes. The constructor turns no_type_array
 * off and logs in, so every test starts from the same settings. Tests that change the result mode
 * set it back to 0 before they end. The static helpers login, sent and xpath are also used by
 * ProcedureTests. sent captures what a procedure writes by swapping Console.Out for a
 * StringWriter.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using System.Xml;
using com.lanroza.Utility;
using TweetLib;
using Xunit;

/// <summary>
/// The rules that every procedure rests on: settings, authenticated requests, HTTP errors and the
/// output modes, through the procedures and stubs/Twitter.
/// </summary>
[Collection("stand-ins")]
public class TweetLibTests
{
    public TweetLibTests()
    {
        Tweet.tweetRegistryWrite("no_type_array", "0");
        login("alice", "secret");
    }

    [Fact]
    public void OutputModesShapeWhatIsSent()
    {
        SqlXml xml;
        TweetSQL.tweet_sts_update("shaped by the output mode", out xml);
        StoredProcedures.tweet_cfg_resultset_send(0);
        // Mode 0 prints nothing, yet the out parameter still holds the full XML.
        Assert.Equal("", sent(() => StoredProcedures.tweet_sts_public_timeline(out xml)));
        Assert.Contains("shaped by the output mode", xml.Value);

        StoredProcedures.tweet_cfg_resultset_send(1);
        string tables = sent(() => StoredProcedures.tweet_sts_public_timeline(out xml));
        // Mode 1 prints tables with columns joined by " | ". The type array table comes first,
        // then the status rows.
        Assert.StartsWith("statuses_Id | type" + Environment.NewLine + "0 | array", tables);
        Assert.Contains("created_at | id | text | source", tables);
        Assert.Contains("| shaped by the output mode |", tables);
        StoredProcedures.tweet_cfg_no_type_array(1);
        // With no_type_array set to 1 the type table is left out, so the output starts with the
        // status columns.
        Assert.StartsWith("created_at | id | text", sent(() => StoredProcedures.tweet_sts_public_timeline(out xml)));

        StoredProcedures.tweet_cfg_resultset_send(2);
        // Mode 2 prints the call's name, then the XML, then a blank line. The XML from the
        // previous call must match, so the timeline did not change between the two calls.
        Assert.Equal("statuses_public_timeline" + Environment.NewLine + xml.Value + Environment.NewLine + Environment.NewLine,
            sent(() => StoredProcedures.tweet_sts_public_timeline(out xml)));
        StoredProcedures.tweet_cfg_resultset_send(0);
    }

    [Fact]
    public void RequestsCarryTheStoredLoginAndTimeout()
    {
        SqlXml xml;
        // Logging in with the email address posts as the matching screen name.
        login("bob@example.com", "hunter2");
        Assert.Equal(0, TweetSQL.tweet_sts_update("posted by email login", out xml).Value);
        Assert.Equal("bob", xpath(xml, "/status/user/screen_name"));
        StoredProcedures.tweet_acc_verify_credentials(out xml);
        Assert.Equal("bob", xpath(xml, "/user/screen_name"));

        Assert.Equal(0, StoredProcedures.tweet_cfg_http_request_timeout(45000).Value);
        // The request built by tweetLogin carries the stored 45000 ms timeout.
        Assert.Equal(45000, Tweet.tweetLogin("http://twitter.com/help/test.xml", true).Timeout);

        login("alice", "wrong");
        // A wrong password makes the server answer 401. The procedure prints that message after
        // "Error:", returns -1 and sets the out XML to null.
        Assert.Equal("Error: The remote server returned an error: (401) Unauthorized." + Environment.NewLine,
            sent(() => StoredProcedures.tweet_acc_verify_credentials(out xml), -1));
        Assert.Null(xml);
    }

    [Fact]
    public void SettingsRoundTripThroughTheRegistryAndBadValuesAreRefused()
    {
        Assert.Equal(0, StoredProcedures.tweet_cfg_licensekey("ABCDE-12345").Value);
        Assert.Equal("ABCDE-12345", Tweet.tweetRegistryRead("license_key"));
        Assert.Equal("ABCDE-12345", Utility.registryRead(@"SOFTWARE\TweetLib\", "license_key"));
        Assert.Null(Tweet.tweetRegistryRead("never_written"));
        // The settings file lies in Host's registry folder under a lower-cased key path.
        Assert.True(File.Exists(Path.Combine(Host.Folder, "registry", "LocalMachine", "software", "tweetlib", "values.xml")));

        // Mode 7 is out of range, so the procedure prints the list of valid modes and returns -1.
        Assert.Contains("2     :       Send a single-column resultset containing the returned xml.",
            sent(() => StoredProcedures.tweet_cfg_resultset_send(7), -1));
        Assert.Contains("must not be null", sent(() => StoredProcedures.tweet_cfg_resultset_send(SqlInt32.Null), -1));
        Assert.Contains("1     :       The type array table is omitted", sent(() => StoredProcedures.tweet_cfg_no_type_array(2), -1));
        Assert.Contains("Invalid license key", sent(() => StoredProcedures.tweet_cfg_licensekey(null), -1));
        // A refused key leaves the stored key unchanged.
        Assert.Equal("ABCDE-12345", Tweet.tweetRegistryRead("license_key"));
    }

    internal static void login(string user, string password)
    {
        Assert.Equal(0, StoredProcedures.tweet_cfg_loginDetails(user, password).Value);
    }

    /// <summary>
    /// Runs a procedure, checks its return value and returns what it sent through the pipe.
    /// </summary>
    internal static string sent(Func<SqlInt32> procedure, int expected = 0)
    {
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(expected, procedure().Value);
        }
        finally
        {
            // This is restored in finally, so a failed assertion or an exception from the
            // procedure cannot leave Console.Out pointing at this writer.
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>
    /// The texts of the nodes that path selects, one a line.
    /// </summary>
    internal static string xpath(SqlXml xml, string path)
    {
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(xml.Value);
        string texts = "";
        foreach (XmlNode node in xmlDoc.SelectNodes(path))
            texts += (texts == "" ? "" : "\n") + node.InnerText;
        return texts;
    }
}
