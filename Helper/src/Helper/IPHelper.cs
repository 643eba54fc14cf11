using System;
using System.Web;
using System.Net;
using System.IO; 

namespace Helper
{
    public class IPHelper
    {

        public static IPHelper Instance
        {
            get
            {
                return new IPHelper();
            } 
        }
        public struct IPLocation
        { 
            public string IPAddress { get; set; }
            public string Country { get;set; }
            public string CountryShort { get; set; }
            public string Region { get; set; }
            public string City { get; set; }
            public string Isp { get; set; }
        }
        public IPLocation GetIPLocationInfo()
        {
            // The service address comes from the IPLocationServiceAddress setting, so a run can point it elsewhere.
            String urlAddress = Utility.ReadAppSetting<string>("IPLocationServiceAddress", @"http://www.ip2phrase.com/ip2phrase.asp")
                                + "?template=<IP>,<COUNTRY>,<COUNTRYSHORT>,<REGION>,<CITY>,<ISP>";

            //create a new webclient instance
            WebClient webClient = new WebClient();

            //return the stream of the site/page
            Stream strmData = webClient.OpenRead(urlAddress);

            String siteData;
            //read the response stream, then release the web client
            using (webClient)
            using (StreamReader srRead = new StreamReader(strmData))
            {
                siteData = srRead.ReadToEnd();
                strmData.Close();
            }

            //get the starting index (the end of the "<a href" tag)
            int startLoc = siteData.IndexOf('>');

            //get the end mark of the important bit
            int endLoc = siteData.IndexOf("</a>");

            //return the string from the site
            string str = Utility.SubstringExt(siteData, startLoc+1, endLoc - (startLoc+1));

            // IP,Country,CountryShort,REGION,CITY,ISP
            int partLength = str.Split(',').Length;
            IPLocation loc = new IPLocation();
            if (partLength >= 1)
            {
                loc.IPAddress = str.Split(',').GetValue(0).ToString();
                
            }
            if (partLength >= 2)
            {
                loc.Country = str.Split(',').GetValue(1).ToString(); 
            }
            if (partLength >= 3)
            {
                loc.CountryShort = str.Split(',').GetValue(2).ToString();
            }
            if (partLength >= 4)
            {
                loc.Region = str.Split(',').GetValue(3).ToString();
            }
            if (partLength >= 5)
            {
                loc.City = str.Split(',').GetValue(4).ToString();
            }
            if (partLength >= 6)
            {
                loc.Isp = str.Split(',').GetValue(5).ToString();
            }
            return loc;
        }
    }
}
