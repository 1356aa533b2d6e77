using Microsoft.Exchange.WebServices.Data;
using System;

namespace Dorletia
{
    public class DorletiaSession
    {
        private string _username;
        private string _password;
        private string _serviceUrl;
        public string _currentMailbox_name;
        public int nThread;

        public DorletiaSession(string username, string password, string serviceUrl, string currentMailbox_name)
        {
            this._username = username;
            this._password = password;

            this._serviceUrl = serviceUrl;

            this._currentMailbox_name = currentMailbox_name;
        }

        public void RefreshSession(ref ExchangeService service, int nThread)
        {
            service = new ExchangeService(ExchangeVersion.V2015_10_05, TimeZoneInfo.Utc);
            service.Url = new Uri(_serviceUrl);
            service.Credentials = new WebCredentials(_username, _password);


            //Tracing Stuff
            if (varglobal.useTracing)
            {
                service.TraceListener = new EWSTraceListener(varglobal.tracingLogPath + "-BkpTracing" + nThread + ".xml");
                service.TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse;
                service.TraceEnablePrettyPrinting = true;
                service.TraceEnabled = true;
            }

            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, _currentMailbox_name);
            if (!service.HttpHeaders.ContainsKey("X-AnchorMailbox"))
                service.HttpHeaders.Add("X-AnchorMailbox", _currentMailbox_name);
            else
                service.HttpHeaders["X-AnchorMailbox"] = _currentMailbox_name;

            service.UserAgent = "IxlebexBackupT" + nThread;
            service.ClientRequestId = Guid.NewGuid().ToString();
            service.ReturnClientRequestId = true;
            Utility.log("Session refreshed for thread " + nThread);
        }



    }
}
