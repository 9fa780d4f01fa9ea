/*
 * Checks a list of server profiles on a background thread and reports the index of the first
 * profile whose HTTP status code is in the accepted set. Callers register profiles and accepted
 * codes, call Start, then call Finish to wait for the result. The worker tries profiles in the
 * order they were added and builds one request per profile, with an optional client certificate
 * and credentials. A manual reset event shared by Start, the worker and Finish signals completion,
 * and _WorkingProfile carries the winning index, or -1, from the worker thread to the caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ComponentModel;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace Norvatec.Crypto
{
    public class HttpServerAvailabilityTester
    {
        private List<HttpStatusCode> _AcceptedHttpCodes = new System.Collections.Generic.List<HttpStatusCode>();
        /// <summary>
        /// Each entry holds url, login, password and certificate serial at indexes 0 to 3, and only
        /// the url is checked for null.
        /// </summary>
        private List<string[]> _Profiles = new List<string[]>();
        private const int DEFAULT_HTTP_TIMEOUT = 10000;
        /// <summary>
        /// The same value in milliseconds is used for both the request timeout and the stream
        /// read/write timeout.
        /// </summary>
        private int _ReqTimeout = DEFAULT_HTTP_TIMEOUT;

        private BackgroundWorker _Worker;
        private EventWaitHandle _WorkerFinishedEvent;
        private int _WorkingProfile = -1;

        public HttpServerAvailabilityTester()
        {
            _Worker = new BackgroundWorker();
            _Worker.DoWork += new DoWorkEventHandler(CheckTsUrlAvailability_DoWork);
            // The event starts signaled, so calling Finish before Start returns true at once with
            // profile -1.
            _WorkerFinishedEvent = new ManualResetEvent(true);
        }

        public void AddTSServerProfile (string url, string login, string password, string certSN) {
            if (url == null)
                throw new ArgumentNullException("url");
            _Profiles.Add (new string[] {url, login, password, certSN });
        }

        public void AddAcceptedHttpCode(HttpStatusCode httpCode)
        {
            _AcceptedHttpCodes.Add(httpCode);
        }

        public void Start()
        {
            // The event is reset before the worker launches so that Finish blocks until this run
            // sets it. RunWorkerAsync throws if an earlier run is still busy.
            _WorkerFinishedEvent.Reset();
            _Worker.RunWorkerAsync();
        }

        public bool Finish(int millisecondsTimeout, out int profile)
        {
            // The index is read only after the event is set, because the worker writes it before
            // signaling in its finally block.
            bool finished = _WorkerFinishedEvent.WaitOne(millisecondsTimeout);
            if (finished)
            {
                profile = _WorkingProfile;
                return finished;
            }
            else
            {
                profile = -1;
                return finished;
            }
        }

        private void CheckTsUrlAvailability_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                _WorkingProfile = -1;
                for (int p = 0; p < _Profiles.Count; p++) {
                    if (e.Cancel)
                        return;
                    string[] prof = _Profiles[p];
                    try
                    {
                        System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(prof[0]);
                        req.Timeout = _ReqTimeout;
                        req.ReadWriteTimeout = _ReqTimeout;

                        // A value starting with LocalMachine: selects the machine store and uses
                        // the rest as the serial. Any other value is looked up in the user store.
                        // Client certificates are attached only for https URLs.
                        if (prof[3] != null && req.RequestUri.Scheme == "https")
                        {
                            X509Certificate2 cert;
                            string storeLoc = "LocalMachine:";
                            if (prof[3].StartsWith(storeLoc))
                            {
                                cert = CertStoreHelper.GetCertFromMachineStore(prof[3].Substring(storeLoc.Length));
                            }
                            else
                            {
                                cert = CertStoreHelper.GetCertFromUserStore(prof[3]);
                            }
                            if (cert != null)
                                req.ClientCertificates.Add(cert);
                        }

                        if (prof[1] != null)
                        {
                            // The credentials are set the same way for both schemes, and only
                            // https also turns on PreAuthenticate.
                            if (req.RequestUri.Scheme == "https")
                            {
                                req.Credentials = new System.Net.NetworkCredential(prof[1], prof[2]);
                                req.PreAuthenticate = true;
                            }
                            else
                            {
                                req.Credentials = new System.Net.NetworkCredential(prof[1], prof[2]);
                            }
                        }

                        System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse();
                        HttpStatusCode status = resp.StatusCode;
                        resp.Close();
                        if (_AcceptedHttpCodes.Contains(status))
                        {
                            _WorkingProfile = p;
                            return;
                        }
                    }
                    catch (WebException ex)
                    {
                        // Error statuses such as 401 arrive as a WebException that carries a
                        // response, so they are matched too. Accepting such a code makes a server
                        // that answers but refuses the request count as working.
                        if (ex.Response != null)
                        {
                            HttpStatusCode status = ((HttpWebResponse)ex.Response).StatusCode;
                            ex.Response.Close();
                            if (_AcceptedHttpCodes.Contains(status))
                            {
                                _WorkingProfile = p;
                                return;
                            }
                        }
                    }
                    catch { }
                }
            }
            finally
            {
                // The event is set on every exit, whether a profile matched, the list ran out or
                // an exception escaped, so a waiting Finish is released.
                _WorkerFinishedEvent.Set();
            }
        }
    }
}
