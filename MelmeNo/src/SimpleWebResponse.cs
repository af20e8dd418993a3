/*
 * Captures one HTTP reply as plain fields: whether it succeeded, its status code, its body text
 * and whether the network was down. The first constructor ends the asynchronous request itself, so
 * the IAsyncResult's AsyncState must be the HttpWebRequest. The second builds a reply for cases
 * where no response was obtained.
 */
using System.IO;
using System.Net;

namespace MelmeNo
{
    public class SimpleWebResponse
    {
        public enum NetworkStatus
        {
            OK = 0,
            NoInternets
        }
        /// <summary>
        /// Stays OK unless the network check fails in the WebException path or the second
        /// constructor is given NoInternets.
        /// </summary>
        public NetworkStatus netStatus;
        public bool bSuccess;
        public HttpStatusCode iHttpStatusCode;
        public string Body;

        public SimpleWebResponse(System.IAsyncResult result)
        {
            HttpWebResponse response;
            try
            {
                HttpWebRequest request = (result.AsyncState as HttpWebRequest);
                response = request.EndGetResponse(result) as HttpWebResponse;
                bSuccess = true;
            }
            catch (WebException e)
            {
                // An HTTP error status arrives as a WebException whose Response still holds the
                // status and body, so a 404 keeps bSuccess false yet fills iHttpStatusCode and
                // Body. Only WebException is caught; any other exception leaves the constructor.
                response = e.Response as HttpWebResponse;
                bSuccess = false;
                if (!Request.CanIHasInternets())
                {
                    netStatus = NetworkStatus.NoInternets;
                }
            }

            if (response != null)
            {
                iHttpStatusCode = response.StatusCode;
                // 503 keeps bSuccess false and skips reading the body, leaving Body null; the response
                // is closed all the same, which frees its connection.
                if (iHttpStatusCode ==  HttpStatusCode.ServiceUnavailable)
                {
                    bSuccess = false;
                    response.Close();
                    return;
                }

                StreamReader r = new StreamReader(response.GetResponseStream());
                Body = r.ReadToEnd();
                response.Close();
            }
            else
            {
                bSuccess = false;
            }
        }

        /// <summary>
        /// With OK, bSuccess stays false and Body null by default, so netStatus is the only field
        /// that tells this apart from NoInternets.
        /// </summary>
        public SimpleWebResponse(NetworkStatus aNetStatus)
        {
            netStatus = aNetStatus;

            if (aNetStatus == NetworkStatus.NoInternets)
            {
                bSuccess = false;
                Body = null;
            }
        }
    }
}
