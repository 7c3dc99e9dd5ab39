using System;
using System.Globalization;
using Microsoft.SqlServer.Server;
using com.lanroza.Utility;

public partial class UserDefinedFunctions
{
    /// <summary>
    /// Converts the API's created_at text, such as "Wed Aug 27 13:08:45 +0000 2008", to a UTC datetime.
    /// </summary>
    [SqlFunction]
    public static DateTime tweet_fnc_dateconvert(string datetime)
    {
        return DateTime.ParseExact(datetime, "ddd MMM dd HH:mm:ss zzz yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal);
    }

    [SqlFunction]
    public static string tweet_fnc_urlEncode(string val)
    {
        return Utility.UrlEncode(val);
    }

    /// <summary>
    /// Formats a datetime in the HTTP date form, such as "Wed, 27 Aug 2008 13:08:45 GMT".
    /// </summary>
    [SqlFunction]
    public static string tweet_fnc_httpformat(DateTime datetime)
    {
        return datetime.ToString("r", CultureInfo.InvariantCulture);
    }
}
