/*
 * Runs HTTP POST and GET calls through the begin/end WebRequest pattern and wraps each in an
 * awaitable task that yields an HttpAsyncResult. Each method calls BeginGetResponse inside
 * Task.Run, and that thread then blocks in WaitOrAbort on a ManualResetEvent that the response
 * callback sets after filling the result. If the request's Timeout passes first, the request is
 * aborted and the callback records the cancellation. Failures become IsError and ErrorMessage, and
 * the POST path also copies an access_token response header into SellOutManager.Instance.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CaldaLio.SellOut
{
    /// <summary>
    /// The class has no fields, so the one shared object reached through Instance carries no state
    /// from one call to the next.
    /// </summary>
    public class AsyncHelper
    {
        public static AsyncHelper Instance
        {
            get
            {
                // Returns the same object on every call.
                return Nested.instance;
            }
        }

        /// <summary>
        /// Sends httpRequest as the caller prepared it and reads the reply. Only a reply whose text
        /// contains deviceHeartbeatConfVO counts as success. For example, a 200 reply whose body
        /// lacks that name returns IsError true, with szResponse set and ErrorMessage not assigned
        /// here.
        /// </summary>
        public async Task<HttpAsyncResult> HttpPostAsync(WebRequest httpRequest, string szBody)
        {
            HttpAsyncResult retVal = new HttpAsyncResult();

            try
            {
                // Written only inside the callback, on another thread, before allDone is set.
                HttpWebResponse httpResponse = null;

                // The lambda blocks a thread-pool thread while it waits. The caller's thread is
                // free during the await, but one pool thread is held for as long as the request
                // lasts.
                await Task.Run(() =>
                {
                    try
                    {
                        // Set once the callback has written retVal. The wait in WaitOrAbort
                        // returns only after that, so retVal is filled when this task completes.
                        ManualResetEvent allDone = new ManualResetEvent(false);

                        httpRequest.BeginGetResponse((r) =>
                        {
                            try
                            {
                                // EndGetResponse throws WebException for a failed or aborted
                                // request, including a non-success HTTP status. That sends control
                                // to the catch below, together with any response the server sent.
                                httpResponse = (HttpWebResponse)httpRequest.EndGetResponse(r);

                                if (httpResponse != null)
                                {
                                    // Closing the reader closes the response stream, which releases
                                    // the connection.
                                    using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                                        retVal.szResponse = reader.ReadToEnd();

                                    // This is a plain substring test on the text, not a check of
                                    // the parsed root element.
                                    if (retVal.szResponse.Contains("deviceHeartbeatConfVO") == true)
                                    {
                                        retVal.IsError = false;
                                    }
                                    else
                                    {
                                        retVal.IsError = true;
                                    }
                                    // Assigned without a null check, so a success reply that lacks
                                    // the header sets Access_Token to null. The error paths below
                                    // overwrite it only when the header is present.
                                    SellOutManager.Instance.Access_Token = httpResponse.Headers["access_token"];
                                    allDone.Set();
                                }
                            }
                            catch (WebException ex)
                            {
                                LogManagerNameSpace.LogManager.Instance.Log("HttpPostAsync - WebException1 = " + ex.Message);
                                retVal.IsError = true;
                                retVal.ErrorMessage = ex.Message;

                                // An HTTP error status such as 401 comes with a response. A
                                // connection failure or the abort from WaitOrAbort usually does
                                // not, and takes the else branch.
                                if (ex.Response != null)
                                {
                                    HttpWebResponse httpWebResponse = ex.Response as HttpWebResponse;
                                    if (httpWebResponse != null)
                                    {
                                        // {0:D} prints the status enum as its number, for example
                                        // 404 rather than NotFound, followed by the server's
                                        // description text.
                                        LogManagerNameSpace.LogManager.Instance.Log(String.Format("HttpPostAsync - WebException1 - StatusCode = {0:D}, Description = {1}.", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                                        if(httpWebResponse.Headers["access_token"] != null)
                                        {
                                            SellOutManager.Instance.Access_Token = httpWebResponse.Headers["access_token"];
                                        }
                                        // The error body is kept in szResponse, so the caller can
                                        // still read the server's error reply while IsError is
                                        // true.
                                        using (StreamReader reader = new StreamReader(httpWebResponse.GetResponseStream()))
                                            retVal.szResponse = reader.ReadToEnd();
                                    }
                                }
                                else
                                {
                                    LogManagerNameSpace.LogManager.Instance.Log("HttpPostAsync - WebException1 - ex.Response = null");
                                }

                            }
                            catch (Exception ex)
                            {
                                LogManagerNameSpace.LogManager.Instance.Log("HttpPostAsync - Exception = " + ex.Message);
                                retVal.IsError = true;
                                retVal.ErrorMessage = ex.Message;
                            }
                            // Reached after either catch handler, so a failed request still
                            // releases the thread waiting in WaitOrAbort.
                            allDone.Set();
                        }, httpRequest);
                        WaitOrAbort(allDone, httpRequest);
                    }
                    catch (WebException ex)
                    {
                        // Catches errors that BeginGetResponse throws synchronously, before any
                        // callback runs. It uses the same logging and body capture as the
                        // callback's handler.
                        LogManagerNameSpace.LogManager.Instance.Log("HttpPostAsync - WebException2 = " + ex.Message);
                        retVal.IsError = true;
                        retVal.ErrorMessage = ex.Message;

                        if (ex.Response != null)
                        {
                            HttpWebResponse httpWebResponse = ex.Response as HttpWebResponse;
                            if (httpWebResponse != null)
                            {
                                LogManagerNameSpace.LogManager.Instance.Log(String.Format("HttpPostAsync - WebException2 - StatusCode = {0:D}, Description = {1}.", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                                if (httpWebResponse.Headers["access_token"] != null)
                                {
                                    SellOutManager.Instance.Access_Token = httpWebResponse.Headers["access_token"];
                                }
                                using (StreamReader reader = new StreamReader(httpWebResponse.GetResponseStream()))
                                    retVal.szResponse = reader.ReadToEnd();
                            }
                        }
                        else
                        {
                            LogManagerNameSpace.LogManager.Instance.Log("HttpPostAsync - WebException2 - ex.Response = null");
                        }

                    }
                    catch (Exception ex)
                    {
                        // Unlike the other handlers, this one records the error without logging
                        // it.
                        retVal.IsError = true;
                        retVal.ErrorMessage = ex.Message;
                    }
                });

                return retVal;

            }
            catch (Exception ex)
            {
                // Catches anything that escapes the lambda's own handlers, so the method returns a
                // result here instead of a faulted task.
                retVal.IsError = true;
                retVal.ErrorMessage = ex.Message;
                return retVal;
            }
        }

        /// <summary>
        /// Builds a GET request from uri and returns the body text. Unlike HttpPostAsync, success
        /// means only that a response arrived; the content is not checked.
        /// </summary>
        public async Task<HttpAsyncResult> HttpGetAsync(string uri)
        {
            HttpAsyncResult retVal = new HttpAsyncResult();

            // A string that Uri rejects throws before the try, and so does a non-HTTP scheme,
            // which fails the HttpWebRequest cast. Both fault the returned task instead of
            // producing IsError.
            HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(new Uri(uri));
            HttpWebResponse httpResponse = null;

            httpRequest.Method = "GET";

            try
            {

                await Task.Run(() =>
                {
                    ManualResetEvent allDone = new ManualResetEvent(false);

                    httpRequest.BeginGetResponse((r) =>
                    {
                        try
                        {
                            httpResponse = (HttpWebResponse)httpRequest.EndGetResponse(r);
                            Stream stream = httpResponse.GetResponseStream();
                            StreamReader reader = new StreamReader(stream);
                            retVal.szResponse = reader.ReadToEnd();
                            retVal.IsError = false;

                            reader.Close();
                            reader.Dispose();

                            stream.Close();
                            stream.Dispose();
                        }
                        catch (WebException ex)
                        {
                            // WaitOrAbort's Abort shows up here as RequestCanceled. ErrorMessage
                            // then holds the enum name "RequestCanceled" rather than the exception
                            // text, so a timeout reads as that word.
                            if (ex.Status == WebExceptionStatus.RequestCanceled)
                            {
                                retVal.IsError = true;
                                retVal.ErrorMessage = ex.Status.ToString();
                            }
                            else
                            {
                                retVal.IsError = true;
                                retVal.ErrorMessage = ex.Message;
                            }
                        }
                        catch (Exception ex)
                        {
                            retVal.IsError = true;
                            retVal.ErrorMessage = ex.Message;
                        }
                        allDone.Set();
                    }, httpRequest);
                    WaitOrAbort(allDone, httpRequest);
                });
            }
            catch (WebException ex)
            {
                // Receives errors thrown by BeginGetResponse itself or by Task.Run, because the
                // lambda has no try around that call.
                retVal.IsError = true;
                retVal.ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                retVal.IsError = true;
                retVal.ErrorMessage = ex.Message;
            }
            return retVal;
        }

        /// <summary>
        /// Same flow as the string overload, but for a request the caller built; its Method is
        /// overwritten to GET. Here a cancellation is reported with the exception message, not the
        /// status name.
        /// </summary>
        public async Task<HttpAsyncResult> HttpGetAsync(WebRequest httpRequest)
        {
            HttpAsyncResult retVal = new HttpAsyncResult();

            HttpWebResponse httpResponse = null;

            httpRequest.Method = "GET";

            try
            {
                await Task.Run(() =>
                {
                    ManualResetEvent allDone = new ManualResetEvent(false);

                    httpRequest.BeginGetResponse((r) =>
                    {
                        try
                        {
                            // A non-HTTP request produces a response that fails this cast. The
                            // resulting InvalidCastException is reported through the general
                            // catch.
                            httpResponse = (HttpWebResponse)httpRequest.EndGetResponse(r);
                            Stream stream = httpResponse.GetResponseStream();
                            StreamReader reader = new StreamReader(stream);
                            retVal.szResponse = reader.ReadToEnd();
                            retVal.IsError = false;

                            reader.Close();
                            reader.Dispose();

                            stream.Close();
                            stream.Dispose();
                        }
                        catch (WebException ex)
                        {
                            retVal.IsError = true;
                            retVal.ErrorMessage = ex.Message;
                        }
                        catch (Exception ex)
                        {
                            retVal.IsError = true;
                            retVal.ErrorMessage = ex.Message;
                        }
                        allDone.Set();
                    }, httpRequest);
                    WaitOrAbort(allDone, httpRequest);
                });
            }
            catch (WebException ex)
            {
                retVal.IsError = true;
                retVal.ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                retVal.IsError = true;
                retVal.ErrorMessage = ex.Message;
            }
            return retVal;
        }

        /// <summary>
        /// The request's Timeout does not apply to BeginGetResponse, so a reply that has not come
        /// by then is aborted, and the wait goes on until the callback ends with that error.
        /// </summary>
        private static void WaitOrAbort(WaitHandle done, WebRequest httpRequest)
        {
            // Timeout is in milliseconds. A value of Timeout.Infinite (-1) makes this first wait
            // unbounded, so the abort never happens.
            if (!done.WaitOne(httpRequest.Timeout))
            {
                httpRequest.Abort();
                // This second wait has no limit. It relies on Abort driving the callback to the
                // end so that done is set; returning without it could hand back retVal before the
                // callback has filled it.
                done.WaitOne();
            }
        }

        /// <summary>
        /// Keeps the shared instance in its own class, so the runtime creates it once, during
        /// Nested's type initialization, which needs no lock.
        /// </summary>
        private class Nested
        {
            internal static readonly AsyncHelper instance = new AsyncHelper();
        }
    }
}
