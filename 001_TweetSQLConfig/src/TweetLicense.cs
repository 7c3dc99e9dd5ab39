/*
 * Detects a first run from a license value stored in the registry and a marker file named after
 * the version, kept under the user's application-data folder. On a first run it creates the marker
 * and writes a 30-day demo key to the registry, so later runs find the marker and return false.
 */
using System;
using System.IO;
using System.Text;
using PG.SerialKeyMaker.Utility.API;
using TweetLib;

namespace Tweet_SQL_Config
{
    class TweetLicense
    {
        // variables
        private const string key = "YOUR_LICENSE_SECRET_KEY";
        private classLicense m_objLicense;

        /// <summary>
        /// is First Run
        /// </summary>
        public bool isFirstRun()
        {
            bool bolFRun = false;
            try
            {
                string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TweetSQL");

                // The marker name ends with the version value read from the registry, so each
                // version value gets its own marker file.
                string _create = _path + "\\tweetsql_v" + Tweet.tweetRegistryRead("tweet_sql_version");

                bool is_create = File.Exists(_create);

                // Both conditions must hold: the stored license value equals the fixed literal,
                // and no marker exists yet.
                if ((Tweet.tweetRegistryRead("license_key") == "1234567890") && (is_create == false))
                {
                    bolFRun = true;

                    Directory.CreateDirectory(_path);

                    using (FileStream _fs = File.Create(_create, 1024))
                    {
                        Byte[] info = new UTF8Encoding(true).GetBytes("##############################");
                        _fs.Write(info, 0, info.Length);
                    }

                    startTrial();
                }
            }
            catch (Exception)
            {
            }

            // Any exception is swallowed, so a failure returns whatever bolFRun held at that
            // point, which is true if it came after the flag was set.
            return bolFRun;
        }

        /// <summary>
        /// start Trial
        /// </summary>
        private void startTrial()
        {
            try
            {
                classLogging objLogging = null;
            
                m_objLicense = new classLicense(key, objLogging);

                string strD = m_objLicense.MakeDemoKey(key, 30); //30 days
            
                Tweet.tweetRegistryWrite("license_key", strD);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    } // End Class
} // End NameSpace
