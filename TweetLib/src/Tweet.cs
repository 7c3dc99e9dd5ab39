using System;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Microsoft.SqlServer.Server;
using Microsoft.Win32;
using com.lanroza.Utility;

namespace TweetLib
{
    /// <summary>
    /// What the stored procedures share: the settings under HKLM\SOFTWARE\TweetLib, the
    /// authenticated requests to the API, and the way answers go back to SQL Server.
    /// </summary>
    public class Tweet
    {
        private const string registryKey = @"SOFTWARE\TweetLib\";

        public static string tweetRegistryRead(string name)
        {
            return Utility.registryRead(registryKey, name);
        }

        public static void tweetRegistryWrite(string name, string value)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(registryKey))
            {
                regKey.SetValue(name, value);
            }
        }

        /// <summary>
        /// A GET request carrying the stored login as HTTP Basic credentials, and the stored
        /// timeout when one is set.
        /// </summary>
        public static HttpWebRequest tweetLogin(string url, bool get)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            string credentials = tweetRegistryRead("username_or_email") + ":" + tweetRegistryRead("password");
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
            string timeout = tweetRegistryRead("http_request_timeout");
            if (timeout != null)
                request.Timeout = int.Parse(timeout);
            return request;
        }

        /// <summary>
        /// A POST request whose body is data as a form; a null data sends an empty body.
        /// </summary>
        public static HttpWebRequest tweetLogin(string url, string data)
        {
            return tweetPost(url, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(data ?? ""));
        }

        /// <summary>
        /// A multipart form POST with one part, named "image", holding the image file's bytes.
        /// </summary>
        public static HttpWebRequest tweetLogin(string url, string fileName, byte[] image)
        {
            string boundary = "TweetLib" + DateTime.Now.Ticks.ToString("x");
            MemoryStream body = new MemoryStream();
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"image\"; filename=\"" + fileName + "\"\r\n"
                + "Content-Type: application/octet-stream\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            body.Write(head, 0, head.Length);
            body.Write(image, 0, image.Length);
            body.Write(tail, 0, tail.Length);
            return tweetPost(url, "multipart/form-data; boundary=" + boundary, body.ToArray());
        }

        private static HttpWebRequest tweetPost(string url, string contentType, byte[] body)
        {
            HttpWebRequest request = tweetLogin(url, true);
            request.Method = "POST";
            request.ContentType = contentType;
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            return request;
        }

        public static XmlDocument tweetSendRequest(HttpWebRequest request)
        {
            return tweetSendRequest(request, true);
        }

        /// <summary>
        /// Returns the answer as xml. An HTTP error status throws a WebException.
        /// </summary>
        public static XmlDocument tweetSendRequest(HttpWebRequest request, bool xml)
        {
            using (WebResponse response = request.GetResponse())
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(response.GetResponseStream());
                return xmlDoc;
            }
        }

        /// <summary>
        /// Returns the answer as text, read through a buffer of bufferSize characters.
        /// </summary>
        public static string tweetSendRequest(HttpWebRequest request, int bufferSize)
        {
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true, bufferSize))
            {
                return reader.ReadToEnd();
            }
        }

        public static SqlXml tweetPrepareXmlOutputParameter(XmlDocument xmlDoc)
        {
            return new SqlXml(new XmlNodeReader(xmlDoc));
        }

        /// <summary>
        /// Sends the answer to the caller as resultset_send says: 0 nothing; 1 the document broken
        /// into tables, one result set each, leaving out the type array table when no_type_array
        /// is 1; 2 one single-column result set holding the xml.
        /// </summary>
        public static void tweetResultSet(XmlDocument xmlDoc, string name)
        {
            switch (tweetRegistryRead("resultset_send"))
            {
                case "1":
                    DataSet dataSet = new DataSet();
                    dataSet.ReadXml(new XmlNodeReader(xmlDoc));
                    XmlElement root = xmlDoc.DocumentElement;
                    bool noTypeArray = tweetRegistryRead("no_type_array") == "1";
                    foreach (DataTable table in dataSet.Tables)
                    {
                        // The type array table is the one that the root element marked type="array" gives.
                        if (noTypeArray && table.TableName == root.LocalName && root.GetAttribute("type") == "array")
                            continue;
                        tweetSendTable(table);
                    }
                    break;
                case "2":
                    SqlDataRecord record = new SqlDataRecord(new SqlMetaData(name, SqlDbType.Xml));
                    record.SetSqlXml(0, tweetPrepareXmlOutputParameter(xmlDoc));
                    SqlContext.Pipe.Send(record);
                    break;
            }
        }

        private static void tweetSendTable(DataTable table)
        {
            SqlMetaData[] columns = new SqlMetaData[table.Columns.Count];
            for (int i = 0; i < columns.Length; i++)
                columns[i] = new SqlMetaData(table.Columns[i].ColumnName, SqlDbType.NVarChar, SqlMetaData.Max);

            SqlDataRecord record = new SqlDataRecord(columns);
            SqlContext.Pipe.SendResultsStart(record);
            foreach (DataRow row in table.Rows)
            {
                for (int i = 0; i < columns.Length; i++)
                    record.SetValue(i, row.IsNull(i) ? (object)DBNull.Value : row[i].ToString());
                SqlContext.Pipe.SendResultsRow(record);
            }
            SqlContext.Pipe.SendResultsEnd();
        }
    }
}
