/*
 * Calls every procedure group as plain static methods against the Twitter stub. The tests switch
 * users with TweetLibTests.login and read results with its xpath and sent helpers. Within a test
 * each step relies on the ones before it: a user posts, follows or blocks, and a later call under
 * another login checks the effect. Refusals are checked through sent with an expected return of
 * -1, matching the error text the procedure printed. The constructor sets result mode 0, so
 * procedures return XML only through the out parameter and sent captures little besides error
 * messages.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using Xunit;
using static TweetLibTests;

/// <summary>
/// Each group of procedures through stubs/Twitter, checked on the xml that comes back and on what
/// a later call reads. Each test uses its own pair of users, since the stand-in keeps its state.
/// </summary>
[Collection("stand-ins")]
public class ProcedureTests
{
    /// <summary>
    /// One field serves as the out target for every call. Each call overwrites it, so it is always
    /// read right after the call that filled it.
    /// </summary>
    SqlXml xml;

    public ProcedureTests()
    {
        // The mode persists from one procedure call to the next, and TweetLibTests changes it, so
        // each test sets it back to 0.
        StoredProcedures.tweet_cfg_resultset_send(0);
    }

    [Fact]
    public void Statuses()
    {
        login("alice", "secret");
        Assert.Equal(0, TweetSQL.tweet_sts_update("first of two", out xml).Value);
        // The id is kept so the same status can be shown, deleted and looked up again later.
        long first = long.Parse(xpath(xml, "/status/id"));
        TweetSQL.tweet_sts_update("second of two", out xml);
        TweetSQL.tweet_sts_update("@bob a reply", out xml);
        StoredProcedures.tweet_sts_show(first, out xml);
        Assert.Equal("first of two", xpath(xml, "/status/text"));
        StoredProcedures.tweet_sts_user_timeline("alice", null, out xml);
        // xpath joins texts with "\n" in document order, so this checks that the user timeline
        // lists the newest status first: the reply, then the second status, then the first.
        Assert.Contains("@bob a reply\nsecond of two\nfirst of two", xpath(xml, "/statuses/status/text"));
        StoredProcedures.tweet_sts_public_timeline(out xml);
        Assert.Contains("second of two", xpath(xml, "/statuses/status/text"));

        login("bob", "hunter2");
        StoredProcedures.tweet_frd_create("alice", out xml);
        StoredProcedures.tweet_sts_friends_timeline(null, out xml);
        Assert.Contains("second of two\nfirst of two", xpath(xml, "/statuses/status/text"));
        StoredProcedures.tweet_sts_replies(null, out xml);
        Assert.Equal("@bob a reply", xpath(xml, "/statuses/status/text"));
        // Deleting another user's status is refused by the server with 403. The procedure turns
        // that refusal into a printed error and a return of -1.
        Assert.Contains("(403) Forbidden", sent(() => StoredProcedures.tweet_sts_destroy(first, out xml), -1));

        login("alice", "secret");
        Assert.Equal(0, StoredProcedures.tweet_sts_destroy(first, out xml).Value);
        // Once the owner has deleted it, showing the same id gives 404.
        Assert.Contains("(404) Not Found", sent(() => StoredProcedures.tweet_sts_show(first, out xml), -1));
        // An empty status is refused by the procedure's own check, with an "Error:" message.
        Assert.Contains("Error: You must supply a value for status", sent(() => TweetSQL.tweet_sts_update("", out xml), -1));
    }

    [Fact]
    public void Users()
    {
        login("alice", "secret");
        StoredProcedures.tweet_frd_create("bob", out xml);
        StoredProcedures.tweet_usr_show("bob", null, out xml);
        Assert.Equal("true", xpath(xml, "/user/following"));
        // A lookup by email passes the name as null and puts the query string in the second
        // argument.
        StoredProcedures.tweet_usr_show(null, "?email=bob@example.com", out xml);
        Assert.Equal("bob", xpath(xml, "/user/screen_name"));
        StoredProcedures.tweet_usr_friends("alice", null, out xml);
        Assert.Contains("bob", xpath(xml, "/users/user/screen_name"));
        StoredProcedures.tweet_usr_followers("bob", null, out xml);
        Assert.Contains("alice", xpath(xml, "/users/user/screen_name"));
        StoredProcedures.tweet_usr_featured(out xml);
        Assert.Contains("carol", xpath(xml, "/users/user/screen_name"));
        // With both arguments null the procedure prints its usage text instead of making a
        // request.
        Assert.Contains("Usage: EXEC dbo.tweet_usr_show", sent(() => StoredProcedures.tweet_usr_show(null, null, out xml), -1));
    }

    [Fact]
    public void DirectMessages()
    {
        login("alice", "secret");
        StoredProcedures.tweet_msg_new("bob", "hi bob", out xml);
        long id = long.Parse(xpath(xml, "/direct_message/id"));
        login("bob", "hunter2");
        StoredProcedures.tweet_msg_direct_messages(null, out xml);
        Assert.Contains("hi bob", xpath(xml, "/direct-messages/direct_message/text"));
        StoredProcedures.tweet_msg_new("alice", "hi alice & 100% +1", out xml);
        // The ampersand, percent sign and plus in the text must come back unchanged from the
        // request and response.
        Assert.Equal("alice|hi alice & 100% +1", xpath(xml, "/direct_message/recipient/screen_name") + "|" + xpath(xml, "/direct_message/text"));

        login("carol", "pass3");
        // A third user cannot delete a message sent between the other two. The recipient can, and
        // gets 0.
        Assert.Contains("(403) Forbidden", sent(() => StoredProcedures.tweet_msg_destroy(id, out xml), -1));
        login("bob", "hunter2");
        Assert.Equal(0, StoredProcedures.tweet_msg_destroy(id, out xml).Value);
        login("alice", "secret");
        StoredProcedures.tweet_msg_sent(null, out xml);
        // After the recipient deletes the message, it is also gone from the sender's sent list.
        Assert.DoesNotContain("hi bob", xpath(xml, "//text"));
        StoredProcedures.tweet_msg_direct_messages(null, out xml);
        Assert.Contains("hi alice", xpath(xml, "//text"));
    }

    [Fact]
    public void FollowingNotificationsAndBlocks()
    {
        login("carol", "pass3");
        StoredProcedures.tweet_frd_create("bob", out xml);
        StoredProcedures.tweet_frd_exists("carol", "bob", out xml);
        // frd_exists returns a bare /friends element whose text is true or false.
        Assert.Equal("true", xpath(xml, "/friends"));
        StoredProcedures.tweet_not_follow("bob", out xml);
        Assert.Equal("true", xpath(xml, "/user/notifications"));
        StoredProcedures.tweet_not_leave("bob", out xml);
        Assert.Equal("false", xpath(xml, "/user/notifications"));
        StoredProcedures.tweet_frd_destroy("bob", out xml);
        StoredProcedures.tweet_frd_exists("carol", "bob", out xml);
        Assert.Equal("false", xpath(xml, "/friends"));

        // Blocking succeeds with 0. After that, the blocked user's attempt to follow is refused
        // with 403 until the block is destroyed.
        Assert.Equal(0, StoredProcedures.tweet_blk_create("bob", out xml).Value);
        login("bob", "hunter2");
        Assert.Contains("(403) Forbidden", sent(() => StoredProcedures.tweet_frd_create("carol", out xml), -1));
        login("carol", "pass3");
        StoredProcedures.tweet_blk_destroy("bob", out xml);
        login("bob", "hunter2");
        Assert.Equal(0, StoredProcedures.tweet_frd_create("carol", out xml).Value);
    }

    [Fact]
    public void Favourites()
    {
        login("alice", "secret");
        TweetSQL.tweet_sts_update("worth a star", out xml);
        long id = long.Parse(xpath(xml, "/status/id"));
        login("bob", "hunter2");
        StoredProcedures.tweet_fav_create(id, out xml);
        Assert.Equal("true", xpath(xml, "/status/favorited"));
        StoredProcedures.tweet_fav_favourites(null, null, out xml);
        Assert.Contains("worth a star", xpath(xml, "/statuses/status/text"));
        StoredProcedures.tweet_fav_destroy(id, out xml);
        StoredProcedures.tweet_fav_favourites("bob", null, out xml);
        // The raw XML is searched rather than an xpath, so the text must be absent from every
        // node.
        Assert.DoesNotContain("worth a star", xml.Value);
    }

    [Fact]
    public void Account()
    {
        login("carol", "pass3");
        TweetSQL.tweet_sts_update("carol's archived status", out xml);
        StoredProcedures.tweet_acc_archive(out xml);
        Assert.Contains("carol's archived status", xpath(xml, "/statuses/status/text"));
        StoredProcedures.tweet_acc_rate_limit_status(out xml);
        // Remaining hits are read before and after a single verify call. If they fall from 100 to
        // 99, verify cost one hit while the status calls themselves cost none.
        int hits = int.Parse(xpath(xml, "/hash/remaining-hits"));
        StoredProcedures.tweet_acc_verify_credentials(out xml);
        StoredProcedures.tweet_acc_rate_limit_status(out xml);
        Assert.Equal(hits - 1, int.Parse(xpath(xml, "/hash/remaining-hits")));

        StoredProcedures.tweet_acc_update_location("Paris & Lyon", out xml);
        Assert.Equal("Paris & Lyon", xpath(xml, "/user/location"));
        StoredProcedures.tweet_acc_update_delivery_device("SMS", out xml);
        // The device is given as "SMS" and comes back lower-cased.
        Assert.Equal("sms", xpath(xml, "/user/delivery_device"));
        // The null fourth argument leaves the location set above unchanged. The ampersands, plus
        // sign and query string in the other values must round-trip unchanged.
        StoredProcedures.tweet_acc_update_profile("Carol & C", "carol+tw@example.org", "http://carol.example.org/?a=1&b=2", null, "R&D + QA", out xml);
        Assert.Equal("Carol & C|http://carol.example.org/?a=1&b=2|Paris & Lyon|R&D + QA",
            xpath(xml, "/user/name") + "|" + xpath(xml, "/user/url") + "|" + xpath(xml, "/user/location") + "|" + xpath(xml, "/user/description"));
        // Only the two non-null colours change; the nulls leave the other colours as they were.
        StoredProcedures.tweet_acc_update_profile_colors(null, "333", null, "ddeeff", null, out xml);
        Assert.Equal("333 ddeeff", xpath(xml, "/user/profile_text_color") + " " + xpath(xml, "/user/profile_sidebar_fill_color"));
        // Ending the session returns 0, the default expected by sent, and prints a line giving the
        // outcome.
        Assert.StartsWith("The twitter session has ended: ", sent(() => StoredProcedures.tweet_acc_end_session()));
    }

    [Fact]
    public void ImagesAreUploadedAsFiles()
    {
        string png = Path.Combine(Host.Folder, "avatar.png");
        File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D, 0x49, 0x48, 0x44, 0x52 });
        login("carol", "pass3");
        Assert.Equal(0, StoredProcedures.tweet_acc_update_profile_image(png, out xml).Value);
        // The returned image URL ends with the uploaded file's own name.
        Assert.EndsWith("/avatar.png", xpath(xml, "/user/profile_image_url"));
        Assert.Equal(0, StoredProcedures.tweet_acc_update_profile_background_image(png, out xml).Value);
        Assert.EndsWith("/avatar.png", xpath(xml, "/user/profile_background_image_url"));

        string fake = Path.Combine(Host.Folder, "fake.png");
        File.WriteAllText(fake, "not an image");
        // A .png file whose contents are not an image gets through the procedure but is refused by
        // the server with 403.
        Assert.Contains("(403) Forbidden", sent(() => StoredProcedures.tweet_acc_update_profile_image(fake, out xml), -1));
        // The .txt path was never written to disk, yet the error is about the format, so the
        // extension is checked before the file's existence.
        Assert.Contains("Error: The image must be a valid GIF, JPG, or PNG file.",
            sent(() => StoredProcedures.tweet_acc_update_profile_background_image(Path.ChangeExtension(fake, ".txt"), out xml), -1));
    }

    [Fact]
    public void ArgumentChecksComeBeforeAnyRequest()
    {
        Assert.Contains("Error: You must supply a non-null value for id", sent(() => StoredProcedures.tweet_fav_create(SqlInt64.Null, out xml), -1));
        Assert.Contains("Error: You must supply a value for user_id_or_nick", sent(() => StoredProcedures.tweet_frd_destroy(null, out xml), -1));
        Assert.Contains("Error: device must be one of", sent(() => StoredProcedures.tweet_acc_update_delivery_device("fax", out xml), -1));
        // The name here is 41 characters, one over the limit of 40 that the message states.
        Assert.Contains("Error: @name cannot be longer than 40", sent(() => StoredProcedures.tweet_acc_update_profile(new string('x', 41), null, null, null, null, out xml), -1));
        // These values have no "@" and no scheme. Each is refused before any request with its own
        // message and a return of -1.
        Assert.Contains("Error: @email does not contain a valid email", sent(() => StoredProcedures.tweet_acc_update_profile(null, "carol.example.org", null, null, null, out xml), -1));
        Assert.Contains("Error: @profile_url doe snot contain a valid url", sent(() => StoredProcedures.tweet_acc_update_profile(null, null, "carol.example.org", null, null, out xml), -1));
        Assert.Contains("does not exist or is not accessible", sent(() => StoredProcedures.tweet_acc_update_profile_image("/no/such/image.png", out xml), -1));
    }

    [Fact]
    public void FriendAndFollowerIds()
    {
        login("carol", "pass3");
        StoredProcedures.tweet_frd_create("alice", out xml);
        StoredProcedures.tweet_sog_friends(null, out xml);
        // The expected ids match the users' positions in the list Host passes to the Twitter stub.
        // The followed user is first in that list and the follower third.
        Assert.Contains("1", xpath(xml, "/ids/id").Split('\n'));
        StoredProcedures.tweet_sog_followers("alice", out xml);
        Assert.Contains("3", xpath(xml, "/ids/id").Split('\n'));
    }

    [Fact]
    public void IdTablesNeedTheContextConnection()
    {
        // The table variants need SqlContext, which exists only inside SQL Server. Called outside
        // it, both print exactly this line and return -1.
        Assert.Equal("Error: SqlContext is not available." + Environment.NewLine, sent(() => StoredProcedures.tweet_sog_followersTable(null), -1));
        Assert.Equal("Error: SqlContext is not available." + Environment.NewLine, sent(() => StoredProcedures.tweet_sog_friendsTable("alice"), -1));
    }

    [Fact]
    public void SearchHelpAndShortUrls()
    {
        login("alice", "secret");
        TweetSQL.tweet_sts_update("zebras & lions", out xml);
        // The query is upper-cased and ends with "&", yet it still finds the lower-case status.
        StoredProcedures.tweet_src_search("ZEBRAS &", null, out xml);
        // The search result uses a namespace, and xpath registers none, so local-name() matches
        // the elements whatever their namespace.
        Assert.Equal("zebras & lions", xpath(xml, "//*[local-name()='entry']/*[local-name()='title']"));
        StoredProcedures.tweet_hlp_test(out xml);
        Assert.Equal("true", xpath(xml, "/ok"));
        Assert.Equal(0, StoredProcedures.tweet_hlp_downtime_schedule(out xml).Value);
        Assert.Equal("false", xpath(xml, "/hash/scheduled"));

        string longUrl = "http://example.com/a/long/path/to/shorten?x=1&y=2", shortUrl, again;
        // The same long URL shortens to the same short URL, and a URL that differs by one query
        // value gets a different one.
        Assert.Equal(0, StoredProcedures.tweet_util_shortenUrl(longUrl, out shortUrl).Value);
        Assert.StartsWith("http://tinyurl.com/", shortUrl);
        StoredProcedures.tweet_util_shortenUrl(longUrl, out again);
        Assert.Equal(shortUrl, again);
        StoredProcedures.tweet_util_shortenUrl("http://example.com/a/long/path/to/shorten?x=1&y=3", out again);
        Assert.NotEqual(shortUrl, again);
        // An input that is already short, 19 characters here, returns 1 and comes back unchanged.
        Assert.Equal(1, StoredProcedures.tweet_util_shortenUrl("http://example.com/", out again).Value);
        Assert.Equal("http://example.com/", again);
    }

    [Fact]
    public void Functions()
    {
        // An offset of +0000 leaves the time as it is. An offset of +0200 subtracts two hours,
        // turning 13:08:45 into 11:08:45, so the results are in UTC.
        Assert.Equal(new DateTime(2008, 8, 27, 13, 8, 45), UserDefinedFunctions.tweet_fnc_dateconvert("Wed Aug 27 13:08:45 +0000 2008"));
        Assert.Equal(new DateTime(2008, 8, 27, 11, 8, 45), UserDefinedFunctions.tweet_fnc_dateconvert("Wed Aug 27 13:08:45 +0200 2008"));
        // This goes the other way, producing the HTTP date format with weekday and GMT.
        Assert.Equal("Wed, 27 Aug 2008 13:08:45 GMT", UserDefinedFunctions.tweet_fnc_httpformat(new DateTime(2008, 8, 27, 13, 8, 45)));
        // Encoding is UTF-8 percent-encoding: é becomes its two bytes %C3%A9, a space becomes %20
        // rather than "+", and "&" becomes %26.
        Assert.Equal("caf%C3%A9%20%26%20bar", UserDefinedFunctions.tweet_fnc_urlEncode("café & bar"));
    }
}
