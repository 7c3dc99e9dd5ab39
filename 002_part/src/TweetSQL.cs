/*
 * Posts a status update as a SQL CLR stored procedure: TweetLib builds the authenticated POST, and
 * the XML answer fills the output parameter and is also sent to the caller as the resultset_send
 * setting says. Any failure is sent as a message, with xml NULL and a return of -1.
 */
using System;
using System.Net;
using System.Data.SqlTypes;
using System.Xml;
using Microsoft.SqlServer.Server;
using com.lanroza.Utility;
using TweetLib;

public class TweetSQL
{
    /// <summary>
    /// statuses/update
    /// 
    /// Updates the authenticating user's status.
    /// 
    /// </summary>
    [SqlProcedure]
    public static SqlInt32 tweet_sts_update(
        string status,
        out SqlXml xml)
    {
        // A NULL status becomes empty, so it fails the check below.
        status = status ?? "";
        try
        {
            if (status == "")
                throw new Exception("You must supply a value for status");

            string url = "http://twitter.com/statuses/update.xml";
            HttpWebRequest oHttpWebRequest = Tweet.tweetLogin(url, "status=" + Utility.UrlEncode(status));
            XmlDocument xmlDoc = Tweet.tweetSendRequest(oHttpWebRequest);
            xml = Tweet.tweetPrepareXmlOutputParameter(xmlDoc);
            Tweet.tweetResultSet(xmlDoc, "statuses_update");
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
