// Stand-in for the licensing library PG.SerialKeyMaker.Utility.API, which no package registry
// serves. It holds only the members that TweetLicense calls, and it makes no key: MakeDemoKey
// always refuses, so the trial check stays in force.
using System;

namespace PG.SerialKeyMaker.Utility.API
{
    public class classLogging
    {
    }

    public class classLicense
    {
        public classLicense(string key, classLogging logging)
        {
        }

        public string MakeDemoKey(string key, int days)
        {
            throw new NotSupportedException("The licensing stand-in makes no keys.");
        }
    }
}
