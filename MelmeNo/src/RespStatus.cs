/*
 * Carries a call's outcome: a success flag, whether the network was up, and an optional service
 * error. The factories preset the two failure kinds.
 */
namespace MelmeNo
{
    public class RespStatus
    {
        public bool isSucc;
        public bool netAvailable;

        public ErrorData error;

        public static RespStatus NetworkNotAvailable()
        {
            return new RespStatus { isSucc = false, netAvailable = false };
        }
        public static RespStatus Error()
        {
            return new RespStatus { isSucc = false, netAvailable = true };
        }

        /// <summary>
        /// Loss of network takes precedence over defaultError; otherwise the caller's text, or a
        /// fixed download-error text, is returned. isSucc and error are not consulted.
        /// </summary>
        public string GetErrorDescription(string defaultError = null)
        {
            if (!netAvailable)
            {
                return "Błąd połączenia z siecią.";
            }

            if (defaultError != null)
            {
                return defaultError;
            }

            return "Błąd pobierania.";
        }
    }
}
