using Bloomberglp.Blpapi;
using NLog;
using System;

namespace EvsaRex.EMRSBulkUpload {
    internal class APIConnector {

        #region Private Fields

        /// <summary>
        /// NLog object. For actual values see config file
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private Session _session;

        /// <summary>
        /// EMRS service string
        /// </summary>
        private const string _service = "//blp/emrsbulksvc";

        private Name _req_failure = new Name("RequestFailure");
        private Name _service_down = new Name("ServiceDown");
        private Name _session_terminated = new Name("SessionTerminated");
        private Name _session_failure = new Name("SessionStartupFailure");

        /// An error response from server here indicates problem in programming logic
        /// Distilled into a bool saying if and operation is 'in flight'
        /// As of now no extra info is being relayed to calling code
        private volatile bool _in_flight;

        #endregion Private Fields


        #region Public Properties

        /// <summary>
        /// true if a request is in flight, false if not
        /// </summary>
        public bool IsRequestInFlight {
            get {
                return _in_flight;
            }
        }

        #endregion Public Properties


        #region Public Methods

        /// <summary>
        /// initialize the connector by starting a session, and opening connection to a service
        /// </summary>
        /// <returns>true if everything is fine, false if not</returns>
        public bool Init() {
            // A new session is created on every call, so calling Init twice replaces the earlier
            // session without stopping it.
            _session = new Session();
            // The service is opened only after Start succeeds. A false return from either step
            // means the connector cannot be used.
            if (_session.Start()) {
                _logger.Info("Started session successfully");
                return _session.OpenService(_service);
            }

            return false;
        }

        /// <summary>
        /// Perform cleanup
        /// </summary>
        public void DeInit() {
            // Safe to call before Init or after a failed Init, because the session may still be
            // null.
            if (_session != null)
                _session.Stop();
        }

        /// <summary>
        /// Makes a request to the service by using the Bloomberg API.
        /// Also handles peculiar situations when request is rejected by the service or
        /// if the service is down or some other issues when a request is made.
        /// </summary>
        /// <param name="r">request object ready to make the request</param>
        /// <param name="callback">pointer to the method to which the result will be posted</param>
        /// <param name="corr_id">app-level id object associated with the request</param>
        public bool MakeRequest(Request r, ProcessEventResponse callback, object corr_id = null) {
            // With no caller object, the library assigns the correlation id. Otherwise the
            // caller's object travels with the request and comes back on the response messages.
            var c = corr_id != null ? new CorrelationID(corr_id) : new CorrelationID();

            _session.SendRequest(r, c);
            _logger.Debug("Sent Request: " + r);

            // Stays true from the moment the request is sent until the finally block runs, whether
            // the loop returns or throws.
            _in_flight = true;

            // Ends up holding the flag set by the last callback invocation. If no response arrives
            // because an exception is thrown, the method throws instead of returning.
            var success_response = true;

            try {
                // Blocks the calling thread on NextEvent until a final RESPONSE arrives. Only one
                // request is handled at a time on this session.
                while (true) {
                    Event e = _session.NextEvent();

                    _logger.Debug("Processing event type: " + e.Type);

                    if (e.Type == Event.EventType.RESPONSE) {
                        callback(e, true, out success_response);
                        break;
                    } else if (e.Type == Event.EventType.PARTIAL_RESPONSE) {
                        callback(e, false, out success_response);
                        continue;
                    } else {
                        // Other events are logged. Only request failure, session termination or
                        // startup failure, and service down abort the wait; any other status
                        // message is ignored.
                        foreach (var m in e.GetMessages()) {
                            _logger.Debug(m);

                            if (e.Type == Event.EventType.REQUEST_STATUS) {
                                if (m.MessageType.Equals(_req_failure))
                                    throw new Exception("MakeRequest Error: " + m);
                            } else if (e.Type == Event.EventType.SESSION_STATUS) {
                                //Session terminated or eminent session termination
                                if (m.MessageType.Equals(_session_terminated) || m.MessageType.Equals(_session_failure))
                                    throw new Exception("MakeRequest Error: " + m);
                            } else if (e.Type == Event.EventType.SERVICE_STATUS) {
                                //Service is down or eminent termination
                                if (m.MessageType.Equals(_service_down))
                                    throw new Exception("MakeRequest Error: " + m);
                            }
                        }
                    }
                }
            } finally {
                _in_flight = false;
            }

            return success_response;
        }


        /// <summary>
        ///  returns a blank request object for the given request type.
        /// </summary>
        /// <param name="request_name">request string</param>
        public Request GetRequest(string request_name) {
            // Requires a started session with the service already opened by Init.
            return _session.GetService(_service).CreateRequest(request_name);
        }

        #endregion Public Methods

    }
}
