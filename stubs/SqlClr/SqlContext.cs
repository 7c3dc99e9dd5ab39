// Stand-in for SQL Server's in-process API (Microsoft.SqlServer.Server.SqlContext and SqlPipe),
// which only SQL Server's CLR host can give. The example and the tests compile it together with
// the sources of 002_part and TweetLib, in place of Mono's own types, whose Pipe is always null.
// The pipe writes each message as a line and each result set as its column names and rows to
// standard output. The shipped Tweet-SQL.dll and TweetLib.dll never contain it.
using System;
using System.Collections.Generic;

namespace Microsoft.SqlServer.Server
{
    public sealed class SqlContext
    {
        // No context connection can be had outside SQL Server.
        public static bool IsAvailable
        {
            get { return false; }
        }

        public static SqlPipe Pipe { get; } = new SqlPipe();
    }

    public sealed class SqlPipe
    {
        public void Send(string message)
        {
            Console.WriteLine(message);
        }

        public void Send(SqlDataRecord record)
        {
            SendResultsStart(record);
            SendResultsRow(record);
            SendResultsEnd();
        }

        public void SendResultsStart(SqlDataRecord record)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < record.FieldCount; i++)
                names.Add(record.GetName(i));
            Console.WriteLine(string.Join(" | ", names));
        }

        public void SendResultsRow(SqlDataRecord record)
        {
            List<string> values = new List<string>();
            for (int i = 0; i < record.FieldCount; i++)
                values.Add(record.IsDBNull(i) ? "NULL" : Convert.ToString(record.GetValue(i)));
            Console.WriteLine(string.Join(" | ", values));
        }

        public void SendResultsEnd()
        {
            Console.WriteLine();
        }
    }
}
