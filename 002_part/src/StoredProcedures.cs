using System;
using System.Net;
using System.Data.SqlTypes;
using System.Xml;
using System.IO;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Microsoft.Win32;
using com.lanroza.Utility;
using TweetLib;

public class StoredProcedures
{
    /// <summary>
    /// Get profile information for the authenticated user or a specified user
    /// 
    /// RATE LIMIT: 150 per hour
    /// 
    /// You must supply a username or email address in the @optional parameter.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_usr_show(
        string user_id_or_nick,
        string optional,
        out SqlXml xml)
    {
        // T-SQL NULL arrives as a C# null. Mapping it to "" lets the Length and equality checks
        // below run without a null check.
        user_id_or_nick = user_id_or_nick ?? "";
        optional = optional ?? "";

        // With neither argument set, no request is made; usage help is printed and -1 returned.
        if (user_id_or_nick == "" && optional == "")
        {
            SqlContext.Pipe.Send("Error: You must supply a valid @user_id_or_nick or email address in the @optional parameter.");
            SqlContext.Pipe.Send("Usage: EXEC dbo.tweet_usr_show 'sampleuser', null, null;");
            SqlContext.Pipe.Send("       EXEC dbo.tweet_usr_show null, '?email=test@example.com', null;");
            xml = null;
            return -1;
        }

        try
        {
            string url = "";
            if (user_id_or_nick.Length > 0) { url = "http://twitter.com/users/show/" + user_id_or_nick + ".xml"; }
            else
            {
                url = "http://twitter.com/users/show.xml";
                url += optional;
            }

            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            // The @xml output is set before the result set is sent. If tweetResultSet throws, the
            // catch block resets xml to NULL and returns -1, so a failed send also discards the
            // output.
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "user_show");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// Get featured users
    /// 
    /// RATE LIMIT: 150 per hour
    ///  
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_usr_featured(
        out SqlXml xml)
    {
        try
        {
            string url = "http://twitter.com/statuses/featured.xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "user_featured");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// blocks/destroy
    /// 
    /// Un-blocks a user, previously blocked.
    /// 
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_blk_destroy(
        string user_id_or_nick,
        out SqlXml xml)
    {
        user_id_or_nick = user_id_or_nick ?? "";

        try
        {
            if (user_id_or_nick.Length < 1)
                throw new Exception("You must supply a non-null value for user_id_or_nick");

            string url = "http://twitter.com/blocks/destroy/" + user_id_or_nick + ".xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "blocks_destroy");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// account/verify_credentials
    /// 
    /// Verify the accuracy of the xAuth headers or our supplied credentials.
    ///  
    /// 
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_acc_verify_credentials(
        out SqlXml xml)
    {
        try
        {
            string url = "http://twitter.com/account/verify_credentials.xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "account_verify_credentials");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// account/end_session
    /// 
    /// Ends the authenticated session
    /// 
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_acc_end_session()
    {
        try
        {
            string url = "http://twitter.com/account/end_session";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            // This overload returns the raw response as a string rather than an XmlDocument.
            string result = Tweet.tweetSendRequest(oHttpWebRequest, 256);
            // The response is cut to at most 3000 characters. A 5000-character body sends its
            // first 3000, and a 40-character body is sent whole.
            SqlContext.Pipe.Send("The twitter session has ended: " + result.Substring(0, (result.Length >= 3000 ? 3000 : result.Length)));
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            return -1;
        }
    }

    /// <summary>
    /// direct_messages/sent
    /// 
    /// Fetches all of this users messages.
    /// 
    /// Note: it looks like this request only returns the 20 most recent messages.
    /// 
    /// 
    /// @optional should contain the path along with any parameters.
    /// 
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_msg_sent(
        string optional,
        out SqlXml xml)
    {
        optional = optional ?? "";
        try
        {
            string url = "http://twitter.com/direct_messages/sent.xml";
            // @optional is appended verbatim after ".xml", so the caller supplies the leading '?'.
            // For example, '?since_id=12345' gives .../direct_messages/sent.xml?since_id=12345.
            if (optional.Length > 0)
            {
                url += optional;
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "direct_messages_send");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// account/update_location
    /// 
    ///  Sets which physical location the user wants to be associated with for geo-tagging,
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_acc_update_location(
        string location,
        out SqlXml xml)
    {
        location = location ?? "";
        try
        {
            string url = "http://twitter.com/account/update_location.xml";

            // The location travels URL-encoded as form data. A NULL becomes "", so "location=" is
            // sent with an empty value.
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, "location=" + Utility.UrlEncode(location));
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "account_update_location");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// account/archive
    /// 
    /// Returns all ARCHIVE_SIZE (3200 currently) of a user's most recent Tweets.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_acc_archive(
        out SqlXml xml)
    {
        string url = "http://twitter.com/account/archive.xml";
        try
        {
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "account_archive");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// direct_messages
    /// 
    /// Fetches all of this users messages.
    /// 
    /// Note: it looks like this request only returns the 20 most recent messages.
    /// 
    /// 
    /// @optional should contain the path along with any parameters.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_msg_direct_messages(
        string optional,
        out SqlXml xml)
    {
        optional = optional ?? "";
        try
        {
            string url = "http://twitter.com/direct_messages.xml";
            if (optional.Length > 0)
            {
                url += optional;
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "direct_mesages");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            // Only this procedure also sends the stack trace, as a second Pipe message.
            SqlContext.Pipe.Send("Error: " + e.StackTrace);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// Get a shortened url using the tinyurl service.
    /// 
    /// Returns 0 if success
    /// Returns 1 if the long_url parameter is too short to need shortening or an error was raised.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_util_shortenUrl(
        string long_url,
        out string short_url)
    {
        long_url = long_url ?? "";
        // This stays 1 both when the URL is too short to shorten and when anything throws. Only a
        // completed fetch sets it to 0.
        SqlInt32 returnVal = 1;
        try
        {
            // Anything under 30 characters comes back unchanged with no request made. A
            // 29-character URL returns itself with a return value of 1.
            if (long_url.Length < 30)
                short_url = long_url;
            else
            {
                // The long URL is URL-encoded into the query string, and the entire response body
                // is taken as the short URL.
                WebRequest oWebRequest = WebRequest.Create("http://tinyurl.com/api-create.php?url=" + Utility.UrlEncode(long_url));
                WebResponse webResp = oWebRequest.GetResponse();
                using (StreamReader sr = new StreamReader(webResp.GetResponseStream()))
                {
                    short_url = sr.ReadToEnd();
                }
                returnVal = 0;
            }
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            // Failure also returns 1, the same as the too-short case. Here short_url is NULL,
            // whereas the too-short case returns the input.
            short_url = null;
        }
        return returnVal;
    }

    /// <summary>
    /// help/test
    /// 
    /// Returns the _string_ "ok". We also return true as an HTTP-status so you can ensure you're getting a valid response with something like if(res.error) { }.
    /// 
    /// 
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_hlp_test(
        out SqlXml xml)
    {
        try
        {
            string url = "http://twitter.com/help/test.xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "help_test");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// friendships/destroy
    /// 
    /// will allow you to destroy a friendship to the requested user.
    /// 
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_frd_destroy(
        string user_id_or_nick,
        out SqlXml xml)
    {
        try
        {
            // Only NULL is rejected here. An empty string goes on into the URL as given.
            if (user_id_or_nick == null)
                throw new Exception("You must supply a value for user_id_or_nick");

            string url = "http://twitter.com/friendships/destroy/" + user_id_or_nick + ".xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "friendships_destroy");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// Specifies whether the result set of each tweet_* object should be sent.
    /// 
    /// The valid values are:
    ///     0: Disables the sending of resultsets. Only the @xml output variable is used to return results.
    ///     1: Sends the resultset broken up logically into tables. (often multiple resultsets).
    ///     2: Send a single-column resultset containing the returned xml.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_cfg_resultset_send(
        SqlInt32 resultset_send)
    {
        try
        {
            // NULL must be rejected here, before the range test. Comparing a NULL SqlInt32 gives
            // SqlBoolean.Null, which is never true, so a NULL would slip past the check below and
            // be written to the registry.
            if (resultset_send.IsNull)
            {
                SqlContext.Pipe.Send("The resultset_send parameter must not be null"
                    );
                return -1;
            }
            if (resultset_send != 0
                && resultset_send != 1
                && resultset_send != 2
                )
            {
                SqlContext.Pipe.Send("The resultset_send parameter must be one of the following values...");
                SqlContext.Pipe.Send("0     :       Disables the sending of resultsets. Only the @xml output variable is used to return results.");
                SqlContext.Pipe.Send("1     :       Sends the resultset broken up logically into tables. (often multiple resultsets).");
                SqlContext.Pipe.Send("2     :       Send a single-column resultset containing the returned xml.");
                return -1;
            }

            // The value is stored as text "0", "1" or "2". The table-filling procedures read it
            // back and splice it into T-SQL to restore it.
            Tweet.tweetRegistryWrite("resultset_send", resultset_send.ToString());

            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            return -1;
        }
    }

    /// <summary>
    /// blocks/create
    /// 
    /// Blocks the specified user from following the authenticating user. 
    /// 
    /// If the user id or nickname specified is already blocked, a 200 OK response is returned. 
    /// 
    /// Additionally, it is okay to attempt to block a user that is already following the authenticating user.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_blk_create(
        string user_id_or_nick,
        out SqlXml xml)
    {
        user_id_or_nick = user_id_or_nick ?? "";

        try
        {
            if (user_id_or_nick.Length < 1)
                throw new Exception("You must supply a non-null value for user_id_or_nick");

            string url = "http://twitter.com/blocks/create/" + user_id_or_nick + ".xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "blocks_create");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// help/downtime_schedule
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_hlp_downtime_schedule(
        out SqlXml xml)
    {
        try
        {
            string url = "http://twitter.com/help/downtime_schedule.xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "help_downtime_schedule");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// account/update_delivery_device
    /// 
    /// Sets one or more hardware devices that is to receive SMS IM or none at all.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_acc_update_delivery_device(
        string device,
        out SqlXml xml)
    {
        device = device ?? "";
        // Lower-casing before the check means 'SMS' or 'Im' are accepted, and the value is always
        // sent lower-case.
        device = device.ToLower();
        try
        {
            if (device != "sms" && device != "im" && device != "none")
                throw new Exception("device must be one of: sms, im, none");

            string url = "http://twitter.com/account/update_delivery_device.xml";
            // The device goes into the URL's query string, not the data argument. For example,
            // 'sms' gives .../update_delivery_device.xml?device=sms.
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url + "?device=" + device, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "account_update_location");
            return 0;
        }
        catch (Exception e)
        {
            xml = null;
            SqlContext.Pipe.Send("Error: " + e.Message);
            return -1;
        }
    }

    /// <summary>
    /// statuses/user_timeline
    /// 
    /// Returns the 20 most recent statuses posted from the authenticating user.
    /// It is also possible to request another user's timeline via the id parameter.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_sts_user_timeline(
        string user_id_or_nick,
        string optional,
        out SqlXml xml)
    {
        user_id_or_nick = user_id_or_nick ?? "";
        optional = optional ?? "";
        try
        {
            string url = "http://twitter.com/statuses/user_timeline";
            if (user_id_or_nick.Length > 0)
            {
                url = url + "/" + user_id_or_nick + ".xml";
            }
            else
            {
                // ".xml" is added whether or not a nick is present, so @optional always follows
                // ".xml". For example, 'bob' and '?page=2' give .../user_timeline/bob.xml?page=2.
                url += ".xml";
            }
            if (optional.Length > 0)
            {
                url += optional;
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "status_user_timeline");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// friends/ids
    /// 
    /// Returns the ids of the users followed by the specified user, or by the authenticating user if none is given.
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_sog_friends(
        string user_id_or_nick,
        out SqlXml xml)
    {
        user_id_or_nick = user_id_or_nick ?? "";
        try
        {
            string url = "";
            // With no id or nick, the ids of the authenticating user's friends are requested.
            if (user_id_or_nick.Length > 0) { url = "http://twitter.com/friends/ids/" + user_id_or_nick + ".xml"; }
            else
            {
                url = "http://twitter.com/friends/ids.xml";
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "social_graph_friends");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// account/update_profile_background_image
    /// 
    /// Sets the profile background image for the authenticating user. 
    /// 
    /// The last step in the profile background process is to POST a new background image. 
    /// 
    /// This is accomplished by sending a multipart form POST containing the new image. 
    /// 
    /// The name of the multipart element should be “image”, with the image encoded in PNG, GIF, or JPG format.
    /// 
    /// A new file must be uploaded with each request.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_acc_update_profile_background_image(
        string image_path,
        out SqlXml xml)
    {
        image_path = image_path ?? "";
        string url = "http://twitter.com/account/update_profile_background_image.xml";
        try
        {

            if (image_path == "") throw new Exception("A valid image path must be provided.");
            // The extension test is case-insensitive, so 'A.PNG' passes. Only .png, .gif and .jpg
            // are accepted, and '.jpeg' is rejected.
            if (!image_path.ToLower().EndsWith(".png") && !image_path.ToLower().EndsWith(".gif") && !image_path.ToLower().EndsWith(".jpg"))
                throw new Exception("The image must be a valid GIF, JPG, or PNG file.");
            // The path is resolved on the machine running SQL Server. File.Exists is false both
            // for a missing file and for one the process cannot see.
            if (!File.Exists(image_path))
                throw new Exception("The file specified in @image_path does not exist or is not accessible.");
            // The limit is 800 * 1024 = 819200 bytes. A file of exactly 819200 bytes is allowed.
            if (new FileInfo(image_path).Length > 800 * 1024)
                throw new Exception("The background image cannot be more than 800 kilobytes.");

            FileStream fs = new FileStream(image_path, FileMode.Open, FileAccess.Read);
            // Because of the size cap above, the length always fits the int cast.
            byte[] imageBytes = new byte[fs.Length];
            fs.Read(imageBytes, 0, (int)fs.Length);
            fs.Close();

            // Only the bare file name, without its directory, is passed along with the bytes.
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, Path.GetFileName(image_path), imageBytes);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "account_update_profile_background_image");
            return 0;

        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// notifications/leave
    /// 
    /// Turns off updates for the specified user.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_not_leave(
        string user_id_or_nick,
        out SqlXml xml)
    {
        user_id_or_nick = user_id_or_nick ?? "";

        try
        {
            if (user_id_or_nick.Length < 1)
                throw new Exception("You must supply a non-null value for user_id_or_nick");

            string url = "http://twitter.com/notifications/leave/" + user_id_or_nick + ".xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "notifications_leave");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// friendships/exists
    /// 
    /// Tests for the existence of friendship between two users 
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_frd_exists(
        string user_a,
        string user_b,
        out SqlXml xml)
    {
        try
        {
            // Both users are required. They are appended to the query string as given, without
            // encoding.
            if (user_a == null || user_b == null)
                throw new Exception("You must supply a value for user_a and user_b");

            string url = "http://twitter.com/friendships/exists.xml" + "?user_a=" + user_a + "&user_b=" + user_b;
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "friendships_exists");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// friendships/create
    /// 
    /// For oauth authentication, the resulting user will receive an email allowing him (or her) 
    /// to confirm that he wants to add the authenticating user as a friend. 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_frd_create(
        string user_id_or_nick,
        out SqlXml xml)
    {
        try
        {
            // Only NULL is rejected here. An empty string is placed into the URL as is.
            if (user_id_or_nick == null)
                throw new Exception("You must supply a value for user_id_or_nick");

            string url = "http://twitter.com/friendships/create/" + user_id_or_nick + ".xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "friendships_create");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// account/update_profile_colors
    /// 
    /// Sets one or more hex values that control the color scheme of the authenticating user’s profile page on twitter.com.
    /// 
    /// 
    /// </summary>
    /// <param name="profile_background_color"></param>
    /// <param name="profile_text_color"></param>
    /// <param name="profile_link_color"></param>
    /// <param name="profile_sidebar_fill_color"></param>
    /// <param name="profile_sidebar_border_color"></param>
    /// <param name="xml"></param>
    /// <returns>0 for success, -1 for failure</returns>
    [SqlProcedure]
    public static SqlInt32 tweet_acc_update_profile_colors(
        string profile_background_color,
        string profile_text_color,
        string profile_link_color,
        string profile_sidebar_fill_color,
        string profile_sidebar_border_color,
        out SqlXml xml)
    {
        profile_background_color = profile_background_color ?? "";
        profile_link_color = profile_link_color ?? "";
        profile_sidebar_border_color = profile_sidebar_border_color ?? "";
        profile_sidebar_fill_color = profile_sidebar_fill_color ?? "";
        profile_text_color = profile_text_color ?? "";

        try
        {
            // At least one colour must be non-empty, or nothing is sent.
            if (profile_background_color == "" && profile_link_color == "" && profile_sidebar_border_color == "" && profile_sidebar_fill_color == "" && profile_text_color == "")
                throw new Exception("You must provide at least one colour value.");

            string requestData = "";
            // A value shorter than 3 characters is left out without an error. For example, 'ab'
            // alone passes the check above but produces empty request data, while 'fff' is sent.
            if (profile_background_color.Length >= 3) { requestData += "profile_background_color=" + profile_background_color; }
            if (profile_link_color.Length >= 3) { requestData += "&profile_link_color=" + profile_link_color; }
            if (profile_sidebar_border_color.Length >= 3) { requestData += "&profile_sidebar_border_color=" + profile_sidebar_border_color; }
            if (profile_sidebar_fill_color.Length >= 3) { requestData += "&profile_sidebar_fill_color=" + profile_sidebar_fill_color; }
            if (profile_text_color.Length >= 3) { requestData += "&profile_text_color=" + profile_text_color; }

            string url = "http://twitter.com/account/update_profile_colors.xml";

            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, requestData);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "account_update_profile_colors");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// account/update_profile
    /// 
    /// Sets values that users are able to set under the “Account” tab of their settings page. 
    /// 
    /// Only the parameters specified will be updated; 
    /// 
    /// to only update the “name” attribute, for example, only include that parameter in your request.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_acc_update_profile(
        string name,
        string email,
        string profile_url,
        string location,
        string description,
        out SqlXml xml)
    {
        string path = "http://twitter.com/account/update_profile.xml";
        name = name ?? "";
        email = email ?? "";
        profile_url = profile_url ?? "";
        location = location ?? "";
        description = description ?? "";
        try
        {
            if (name == "" && email == "" && profile_url == "" && location == "" && description == "")
                throw new Exception("You must provide at least one valid parameter value.");
            // The length limits apply to the raw, unencoded text: name 40, email 40, url 100,
            // location 30, description 160.
            if (name.Length > 40)
                throw new Exception("@name cannot be longer than 40 characters.");
            if (email.Length > 40)
                throw new Exception("@email cannot be longer than 40 characters.");
            if (profile_url.Length > 100)
                throw new Exception("@profile_url cannot be longer than 100 characters.");
            if (location.Length > 30)
                throw new Exception("@location cannot be longer than 30 characters.");
            if (description.Length > 160)
                throw new Exception("@description cannot be longer than 160 characters.");

            string requestData = "";
            if (name.Length > 0)
            {
                requestData += "name=" + Utility.UrlEncode(name);
            }
            if (email.Length > 0)
            {
                // The email format is checked only when an email is given. An invalid one fails
                // the whole call before anything is sent.
                if (!Utility.IsEmail(email))
                    throw new Exception("@email does not contain a valid email address.");
                requestData += "&email=" + Utility.UrlEncode(email);
            }
            if (profile_url.Length > 0)
            {
                if (!Utility.IsUrl(profile_url))
                    throw new Exception("@profile_url doe snot contain a valid url.");
                // The profile URL is sent under the field name "url", not "profile_url".
                requestData += "&url=" + Utility.UrlEncode(profile_url);
            }
            if (location.Length > 0)
            {
                requestData += "&location=" + Utility.UrlEncode(location);
            }
            if (description.Length > 0)
            {
                requestData += "&description=" + Utility.UrlEncode(description);
            }
            // Every field after name adds a leading '&'. When name is empty the string starts with
            // '&', which is dropped here. For example, location 'London' alone turns
            // "&location=London" into "location=London".
            if (requestData.StartsWith("&"))
            {
                requestData = requestData.Substring(1, requestData.Length - 1);
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(path, requestData);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "account_update_profile");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// account/rate_limit_status
    /// 
    /// Returns the remaining number of API requests available to the requesting user before the API limit is reached for the current hour.
    /// 
    /// Calls to rate_limit_status do not count against the rate limit.
    /// 
    /// If authentication is provided, the call will return the reset time and IP-based limit for the authenticating user. 
    /// 
    /// Otherwise, the authenticating ip’s limit status will be returned.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_acc_rate_limit_status(
        out SqlXml xml)
    {
        try
        {
            string path = "http://twitter.com/account/rate_limit_status.xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(path, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "account_rate_limit_status");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// favorites/destroy
    /// 
    /// Un-favorites the status specified in the ID parameter as the authenticating user. 
    /// 
    /// Returns the un-favorite status in the requested format when successful.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_fav_destroy(
        SqlInt64 id,
        out SqlXml xml)
    {
        try
        {
            // A NULL id is rejected. Otherwise ToString gives the plain decimal digits, for
            // example 12345 gives .../favorites/destroy/12345.xml.
            if (id.IsNull) throw new Exception("You must supply a non-null value for id");
            string url = "http://twitter.com/favorites/destroy/" + id.ToString() + ".xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "favourite_destroy");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// This method writes login details to the registry to be used in http authentication.
    /// </summary>
    /// <param name="username_or_email"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    [SqlProcedure]
    public static SqlInt32 tweet_cfg_loginDetails(
        string username_or_email,
        string password)
    {
        try
        {
            // Username is written before password. If the second write fails, the new username
            // stays stored with the old password.
            Tweet.tweetRegistryWrite("username_or_email", username_or_email);
            Tweet.tweetRegistryWrite("password", password);
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            return -1;
        }
    }

    [SqlProcedure]
    public static SqlInt32 tweet_sts_friends_timeline(
        string optional,
        out SqlXml xml)
    {
        optional = optional ?? "";
        try
        {
            string url = "http://twitter.com/statuses/friends_timeline.xml";
            if (optional.Length > 0)
            {
                url += optional;
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "statuses_friends_timeline");
            return 0;

        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// This fills tweet_followersIds with the follower ids of the given user, or of the
    /// authenticating user when none is given. It returns -1 unless every statement completes.
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_sog_followersTable(
        string user_id_or_nick)
    {

        // This stays -1 on every failure path. Only a batch that runs to the end sets it to 0.
        SqlInt32 returnVal = -1;

        user_id_or_nick = user_id_or_nick ?? "";
        try
        {
            // The current resultset_send setting is read before anything changes, because the
            // batch below overwrites it with 0. This text is spliced into the batch's closing EXEC
            // to put the setting back.
            string resultSetSend = Utility.registryRead(@"SOFTWARE\TweetLib\","resultset_send");
            // A context connection exists only when the code runs inside SQL Server. Otherwise the
            // exception below turns into the -1 return.
            if (SqlContext.IsAvailable)
            {
                // The context connection runs in the caller's session, so the table is created in
                // the caller's current database.
                using (SqlConnection conn = new SqlConnection("context connection=true"))
                {
                    conn.Open();
                    // The table is dropped only when a user table (type 'U') of that name exists.
                    // Every call therefore starts from an empty table, and earlier contents are
                    // lost.
                    SqlCommand cmd = new SqlCommand("IF EXISTS(SELECT 1 FROM sys.objects WHERE OBJECT_ID = OBJECT_ID(N'tweet_followersIds') AND type = (N'U'))    \r\n                                                        DROP TABLE tweet_followersIds", conn);
                    cmd.ExecuteNonQuery();
                    // Id is the primary key, so a duplicate id in the response fails the INSERT
                    // and with it the rest of the batch.
                    cmd.CommandText = "CREATE TABLE tweet_followersIds\r\n                                        (\r\n\t                                        Id BIGINT PRIMARY KEY CLUSTERED\r\n                                        );";
                    cmd.ExecuteNonQuery();
                    string query = "";
                    // A non-empty nick is bound as the @user_id_or_nick parameter of this same
                    // command, so the batch text must use that exact name. When it is empty, a
                    // literal null is written into the EXEC instead, and the callee then uses the
                    // authenticating user.
                    if(user_id_or_nick != "")
                    {
                        query = "EXEC tweet_sog_followers @user_id_or_nick, @xml OUTPUT;";
                        cmd.Parameters.AddWithValue("@user_id_or_nick", user_id_or_nick);
                    }
                    else
                    {
                        query = "EXEC tweet_sog_followers null, @xml OUTPUT;";
                    }
                    // The batch first sets resultset_send to 0 so the nested procedure sends no
                    // result sets to the client, and only the @xml output is used. It then shreds
                    // the ids with sp_xml_preparedocument and OPENXML, frees the document, and
                    // finally restores the value read from the registry. Flag 2 in OPENXML maps
                    // element content, and '.' takes each /ids/id element's own text as the id. If
                    // any step fails before the last EXEC, the restore never runs,
                    // sp_xml_removedocument is skipped, and resultset_send stays 0 in the
                    // registry.
                    cmd.CommandText = 
                        "DECLARE @xml XML,\r\n\t\t                                        @handle INT;\r\n\r\n                                        -- Turn off results from Tweet-SQL\r\n                                        EXEC tweet_cfg_resultset_send 0;\r\n                                        -- Get the xml document"
                        + Environment.NewLine + query + Environment.NewLine +
                        "-- Prepare an xml document\r\n                                        EXEC sp_xml_preparedocument @handle OUTPUT, @xml;\r\n\t                                    -- Insert the data into a table\r\n\t                                    INSERT INTO tweet_followersIds\r\n\t                                    (\r\n\t\t                                    Id\r\n\t                                    )\r\n\t                                    SELECT  id\r\n\t                                    FROM OPENXML (@handle, '/ids/id', 2)\r\n\t                                    WITH\r\n\t                                    (\r\n\t\t                                    id INT '.'\r\n\t                                    );\r\n                                        -- destroy the xml document\r\n                                        EXEC sp_xml_removedocument @handle;\r\n                                        -- Turn on results from Tweet-SQL as appropriate\r\n                                        EXEC tweet_cfg_resultset_send "+resultSetSend+";";
                        cmd.ExecuteNonQuery();
                }

            }
            else
                throw new Exception("SqlContext is not available.");
            returnVal = 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
        }
        return returnVal;
    }

    /// <summary>
    /// direct_messages/new
    /// 
    /// Sends a new direct message to the specified user from the authenticating user.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_msg_new(
        string user_id_or_nick,
        string message,
        out SqlXml xml)
    {
        user_id_or_nick = user_id_or_nick ?? "";
        message = message ?? "";
        try
        {
            string url = "http://twitter.com/direct_messages/new.xml";

            if (user_id_or_nick == "" || message == "")
                throw new Exception("You must supply a value for user_id_or_nick and mesage");
            // More than 140 characters only raises a warning; the message is still sent in full.
            if (message.Length > 140)
            {
                SqlContext.Pipe.Send("Warning, sent message was longer than 140 characters.");
            }

            // The recipient is inserted as given, while the message text is URL-encoded.
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, "user=" + user_id_or_nick + "&text=" + Utility.UrlEncode(message));
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "direct_messages_new");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// favorites
    /// 
    /// Returns the 20 most recent favorite statuses for the authenticating or specified user.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_fav_favourites(
        string user_id_or_nick,
        string optional,
        out SqlXml xml)
    {
        user_id_or_nick = user_id_or_nick ?? "";
        optional = optional ?? "";
        try
        {
            string url = "http://twitter.com/favorites";
            if (user_id_or_nick.Length > 0)
            {
                url = url + "/" + user_id_or_nick + ".xml";
            }
            else
            {
                // Like the user timeline, ".xml" always comes before @optional. With no nick, the
                // authenticating user's favourites are returned.
                url += ".xml";
            }
            if (optional.Length > 0)
            {
                url += optional;
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "favorites");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// statuses/followers
    /// 
    /// Returns the authenticating user’s followers, 
    /// 
    /// each with current status inline. 
    /// 
    /// They are ordered by the order in which the user followed them, 
    /// 
    /// most recent first, 100 at a time.
    /// 
    /// (Please note that the result set isn’t guaranteed to be 100 every time as suspended users will be filtered out.)
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_usr_followers(
        string user_id_or_nick,
        string optional,
        out SqlXml xml)
    {
        user_id_or_nick = user_id_or_nick ?? "";
        optional = optional ?? "";
        try
        {
            string url = "";
            // A given id or nick selects that user's followers, otherwise the authenticating
            // user's. @optional follows ".xml" either way.
            if (user_id_or_nick.Length > 0) { url = "http://twitter.com/statuses/followers/" + user_id_or_nick + ".xml"; }
            else { url = "http://twitter.com/statuses/followers.xml"; }
            if (optional.Length > 0)
            {
                url += optional;
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "user_followers");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// statuses/show/:id
    /// 
    /// Returns a single status, 
    /// 
    /// specified by the id parameter below. The status’ author will be returned inline.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_sts_show(
        long status_id,
        out SqlXml xml)
    {
        if (SqlInt64.Parse(status_id.ToString()).IsNull)
        {
            SqlContext.Pipe.Send("Error: status_id cannot be null.");
            SqlContext.Pipe.Send("Usage: EXEC dbo.tweet_sts_show 12345, null;");
            SqlContext.Pipe.Send("       EXEC dbo.tweet_sts_show 12345, @xml;");
            xml = null;
            return -1;
        }
        try
        {
            string url = "http://twitter.com/statuses/show/" + status_id + ".xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "status_show");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// statuses/replies
    /// 
    /// Returns the 20 most recent replies (status updates prefixed with @username) 
    /// 
    /// to the authenticating user. 
    /// 
    /// Using the optional parameter @optional you can alter the content of the result set 
    /// 
    /// e.g. /? since_id = 12345 or /? trim_user = true
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_sts_replies(
        string optional,
        out SqlXml xml)
    {
        optional = optional ?? "";
        try
        {
            string url = "http://twitter.com/statuses/replies.xml";
            if (optional.Length > 0)
            {
                url += optional;
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "statuses_replies");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// statuses/destroy
    /// 
    /// Destroys the status specified by the required ID parameter. 
    /// 
    /// The authenticating user must be the author of the specified status.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_sts_destroy(
        long status_id,
        out SqlXml xml)
    {
        try
        {
            // status_id is a non-nullable long, so a value is always present. The concatenation
            // renders it as decimal digits.
            string url = "http://twitter.com/statuses/destroy/" + status_id + ".xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "statuses_destroy");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// Fills the table tweet_friendsIds with the friend ids of the specified or authenticating user.
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_sog_friendsTable(
        string user_id_or_nick)
    {

        // This is -1 until the whole batch has run, so a partially filled table still reports
        // failure.
        SqlInt32 returnVal = -1;

        user_id_or_nick = user_id_or_nick ?? "";
        try
        {
            // The setting is read first so the batch can restore it after forcing it to 0. The
            // text is spliced verbatim into the final EXEC.
            string resultSetSend = Utility.registryRead(@"SOFTWARE\TweetLib\", "resultset_send");
            if (SqlContext.IsAvailable)
            {
                using (SqlConnection conn = new SqlConnection("context connection=true"))
                {
                    conn.Open();
                    // The drop and re-create on each call mean tweet_friendsIds only ever holds
                    // the ids from the latest successful call.
                    SqlCommand cmd = new SqlCommand("IF EXISTS(SELECT 1 FROM sys.objects WHERE OBJECT_ID = OBJECT_ID(N'tweet_friendsIds') AND type = (N'U'))    \r\n                                                        DROP TABLE tweet_friendsIds", conn);
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE TABLE tweet_friendsIds\r\n                                        (\r\n\t                                        Id BIGINT PRIMARY KEY CLUSTERED\r\n                                        );";
                    cmd.ExecuteNonQuery();
                    string query = "";
                    // This works like the followers table: a bound parameter when a nick is given,
                    // otherwise a literal null so the authenticating user's friends are fetched.
                    if (user_id_or_nick != "")
                    {
                        query = "EXEC tweet_sog_friends @user_id_or_nick, @xml OUTPUT;";
                        cmd.Parameters.AddWithValue("@user_id_or_nick", user_id_or_nick);
                    }
                    else
                    {
                        query = "EXEC tweet_sog_friends null, @xml OUTPUT;";
                    }
                    // This is the same batch as in tweet_sog_followersTable, but it calls
                    // tweet_sog_friends and fills tweet_friendsIds. A failure before the final
                    // EXEC likewise leaves resultset_send at 0.
                    cmd.CommandText =
                        "DECLARE @xml XML,\r\n\t\t                                        @handle INT;\r\n\r\n                                        -- Turn off results from Tweet-SQL\r\n                                        EXEC tweet_cfg_resultset_send 0;\r\n                                        -- Get the xml document"
                        + Environment.NewLine + query + Environment.NewLine +
                        "-- Prepare an xml document\r\n                                        EXEC sp_xml_preparedocument @handle OUTPUT, @xml;\r\n\t                                    -- Insert the data into a table\r\n\t                                    INSERT INTO tweet_friendsIds\r\n\t                                    (\r\n\t\t                                    Id\r\n\t                                    )\r\n\t                                    SELECT  id\r\n\t                                    FROM OPENXML (@handle, '/ids/id', 2)\r\n\t                                    WITH\r\n\t                                    (\r\n\t\t                                    id INT '.'\r\n\t                                    );\r\n                                        -- destroy the xml document\r\n                                        EXEC sp_xml_removedocument @handle;\r\n                                        -- Turn on results from Tweet-SQL as appropriate\r\n                                        EXEC tweet_cfg_resultset_send " + resultSetSend + ";";
                    cmd.ExecuteNonQuery();
                }

            }
            else
                throw new Exception("SqlContext is not available.");
            returnVal = 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
        }
        return returnVal;
    }

    /// <summary>
    /// notifications/follow
    /// 
    /// Enables follow IM and SMS updates for the specified user.
    /// 
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_not_follow(
        string user_id_or_nick,
        out SqlXml xml)
    {
        user_id_or_nick = user_id_or_nick ?? "";

        try
        {
            if (user_id_or_nick.Length < 1)
                throw new Exception("You must supply a non-null value for user_id_or_nick");

            // An empty or NULL nick is rejected before any request is built.
            string url = "http://twitter.com/notifications/follow/" + user_id_or_nick + ".xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "notifications_follow");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// direct_messages/destroy/:id
    /// 
    /// Destroys the direct_message specified in the required ID parameter. 
    /// 
    /// The authenticating user must be the recipient of the specified direct message.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_msg_destroy(
        SqlInt64 id,
        out SqlXml xml)
    {
        try
        {
            if (id.IsNull)
                throw new Exception("You must supply a value for user_id_or_nick and mesage");
            string url = "http://twitter.com/direct_messages/destroy/" + id.ToString() + ".xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "direct_messages_destroy");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }


    /// <summary>
    /// Specifies whether the type array table should be returned with each resultset.
    /// 
    /// Valid values are:
    /// 0: type array table should be returned with the resultset(s).
    /// 1: type array table should be omitted from the resultset(s).
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_cfg_no_type_array(
        SqlInt32 no_type_array)
    {
        try
        {
            // NULL is handled first because a NULL SqlInt32 compares as SqlBoolean.Null. The range
            // test below would then not fire, and NULL would reach the registry write.
            if (no_type_array.IsNull)
            {
                SqlContext.Pipe.Send("The no_type_array parameter must not be null"
                    );
                return -1;
            }
            if (no_type_array != 0
                && no_type_array != 1
                )
            {
                SqlContext.Pipe.Send("The no_type_array parameter must be one of the following values...");
                SqlContext.Pipe.Send("0     :       The type array table is returned with the resultset(s).");
                SqlContext.Pipe.Send("1     :       The type array table is omitted from the resultset(s).");
                return -1;
            }

            Tweet.tweetRegistryWrite("no_type_array", no_type_array.ToString());

            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            return -1;
        }
    }

    /// <summary>
    /// Writes a license key to the registry.
    /// </summary>
    /// <param name="license_key"></param>
    [SqlProcedure]
    public static SqlInt32 tweet_cfg_licensekey(
        string license_key)
    {
        try
        {
            // Only NULL is rejected. Any string, including an empty one, is written to the
            // registry.
            if (license_key == null)
            {
                SqlContext.Pipe.Send("Error: Invalid license key provided. Please check your input.");
                return (SqlInt32)(-1);
            }
            Tweet.tweetRegistryWrite("license_key", license_key);
            return (SqlInt32)0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send(@"Error: " + e.Message);
            return (SqlInt32)(-1);
        }
    }


    /// <summary>
    /// Returns up to 5,000 users following the specified user
    /// 
    /// If no user_id is passed in then the authenticating users followers will be returned
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_sog_followers(
        string user_id_or_nick,
        out SqlXml xml)
    {
        user_id_or_nick = user_id_or_nick ?? "";
        try
        {
            string url = "";
            // With no id or nick, the ids of the authenticating user's followers are requested.
            if (user_id_or_nick.Length > 0) { url = "http://twitter.com/followers/ids/" + user_id_or_nick + ".xml"; }
            else
            {
                url = "http://twitter.com/followers/ids.xml";
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "social_graph_friends");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }

    }

    /// <summary>
    /// statuses/public_timeline
    /// 
    /// Returns the 20 most recent statuses from non-protected users 
    /// 
    /// who have a profile image. 
    /// 
    /// Note: The public timeline is cached for 60 seconds 
    /// 
    /// so requesting it more often than that is a waste of resources.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_sts_public_timeline(
        out SqlXml xml)
    {
        try
        {
            string url = "http://twitter.com/statuses/public_timeline.xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "statuses_public_timeline");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// favorites/create
    /// 
    /// Favorites the status specified in the ID parameter as the authenticating user. 
    /// 
    /// Returns the favorite status when successful.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_fav_create(
        SqlInt64 id,
        out SqlXml xml)
    {
        try
        {
            if (id.IsNull) throw new Exception("You must supply a non-null value for id");
            string url = "http://twitter.com/favorites/create/" + id.ToString() + ".xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, null);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "favourite_create");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// statuses/friends
    /// 
    /// Returns the authenticating user’s friends, 
    /// 
    /// each with current status inline. 
    /// 
    /// They are ordered by the order in which they were added as friends, 
    /// 
    /// most recently followed first, 100 at a time.
    /// 
    /// (Please note that the result set isn’t guaranteed to be 100 every time as suspended users will be filtered out.)
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_usr_friends(
        string user_id_or_nick,
        string optional,
        out SqlXml xml)
    {
        user_id_or_nick = user_id_or_nick ?? "";
        optional = optional ?? "";
        try
        {
            string url = "";
            // A given id or nick selects that user's friends, otherwise the authenticating user's.
            // @optional follows ".xml".
            if (user_id_or_nick.Length > 0) { url = "http://twitter.com/statuses/friends/" + user_id_or_nick + ".xml"; }
            else { url = "http://twitter.com/statuses/friends.xml"; }
            if (optional.Length > 0)
            {
                url += optional;
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "user_friends");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// search
    /// 
    /// Returns tweets that match a specified query.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_src_search(
        string query,
        string optional,
        out SqlXml xml)
    {
        query = query ?? "";
        optional = optional ?? "";
        try
        {
            if (query == "") throw new Exception("Please enter a valid query string");
            // The search URL already has "?q=", so further parameters must be joined with '&'.
            string url = "http://search.twitter.com/search.atom?q=" + Utility.UrlEncode(query);
            if (optional != "")
            {
                // A missing '&' is added, and one already present is not doubled. For example,
                // 'rpp=50' and '&rpp=50' both give ...?q=...&rpp=50.
                if (!optional.StartsWith("&")) optional = "&" + optional;
                url += optional;
            }
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, true);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest, true);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "search");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

    /// <summary>
    /// Configures the Http request timeout in milliseconds.
    /// </summary>
    /// <param name="milliSeconds"></param>
    /// <returns></returns>
    [SqlProcedure]
    public static SqlInt32 tweet_cfg_http_request_timeout(
        int milliSeconds)
    {
        try
        {
            // No range check is made here, so zero or negative values are stored as given.
            Tweet.tweetRegistryWrite("http_request_timeout", milliSeconds.ToString());
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            return -1;
        }
    }

    /// <summary>
    /// account/update_profile_image
    /// 
    /// Updates the authenticating user’s profile image (avatar). 
    /// 
    /// Valid formats for the image are GIF, JPG, and PNG. 
    /// 
    /// A call to upload a new image must be a multipart form POST
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_acc_update_profile_image(
        string image_path,
        out SqlXml xml)
    {
        image_path = image_path ?? "";
        string path = "http://twitter.com/account/update_profile_image.xml";
        try
        {

            if (image_path == "") throw new Exception("A valid image path must be provided.");
            if (!image_path.ToLower().EndsWith(".png") && !image_path.ToLower().EndsWith(".gif") && !image_path.ToLower().EndsWith(".jpg"))
                throw new Exception("The image must be a valid GIF, JPG, or PNG file.");
            if (!File.Exists(image_path))
                throw new Exception("The file specified in @image_path does not exist or is not accessible.");
            // The profile image limit is lower than the background limit: 700 * 1024 = 716800
            // bytes.
            if (new FileInfo(image_path).Length > 700 * 1024)
                throw new Exception("The profile image cannot be more than 700 kilobytes.");

            FileStream fs = new FileStream(image_path, FileMode.Open, FileAccess.Read);
            byte[] imageBytes = new byte[fs.Length];
            fs.Read(imageBytes, 0, (int)fs.Length);
            fs.Close();

            // As with the background image, only the file name is passed alongside the bytes.
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(path, Path.GetFileName(image_path), imageBytes);
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "account_update_profile_image");
            return 0;
        }
        catch (Exception e)
        {
            SqlContext.Pipe.Send("Error: " + e.Message);
            xml = null;
            return -1;
        }
    }

}
