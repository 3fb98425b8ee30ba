/*
 * Exposes an HTTPS GET client to COM callers. GetClass hands out a new ToolkitAuthenticationClass
 * behind its interface, and each instance keeps its own proxy settings and last response body.
 * Callers store settings with SetProxy, then call GetRequest, which picks a handler from those
 * settings, sends the request, keeps the body and returns the status code. Read, ReadSize and
 * Write then expose that body from the most recent GetRequest on the same instance.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ToolkitAuthentication
{
    public static class Exports
    {
        /// <summary>
        /// Each call returns a separate object, so two callers never share proxy settings or
        /// response data.
        /// </summary>
        public static void GetClass([MarshalAs(UnmanagedType.Interface)] out IToolkitAuthenticationClass pInterface)
        {
            pInterface = new ToolkitAuthenticationClass();
        }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IToolkitAuthenticationClass))]
    public class ToolkitAuthenticationClass: IToolkitAuthenticationClass
    {
        byte[] Data;
        private HttpClient client = new HttpClient();

        /// <summary>
        /// Because this is a value-type field, every number is 0 and every string null until
        /// SetProxy runs, so GetRequest goes without a proxy.
        /// </summary>
        Proxy proxy;

        /// <summary>
        /// Overwrites all settings at once without validating them; the values are interpreted only
        /// inside GetRequest.
        /// </summary>
        public void SetProxy(String proxyName, String username, String password, String authHeader, Int32 proxyReq, Int32 proxyType, Int32 authReq, Int32 sourceType)
        {
            proxy.proxyName = proxyName;
            proxy.username = username;
            proxy.password = password;
            proxy.authHeader = authHeader;
            proxy.proxyReq = proxyReq;
            proxy.proxyType = proxyType;
            proxy.authReq = authReq;
            proxy.sourceType = sourceType;
        }


        public Int32 GetRequest(String request, String url)
        {
            url = url.Replace("service.legacy.example.", "service.current.example.");
            url = "https://" + url;
            // When proxyReq is nonzero and proxyType is neither 1 nor 2, no case matches and the
            // client from the previous call is reused unchanged.
            if (proxy.proxyReq != 0)
            {
                switch (proxy.proxyType)
                {
                    case 2:
                        // The false argument sends local addresses through this proxy too.
                        var proxySettings = new WebProxy(proxy.proxyName, false)
                        {
                            UseDefaultCredentials = false
                        };

                        if (proxy.authReq != 0)
                            proxySettings.Credentials = new NetworkCredential(proxy.username, proxy.password);

                        var httpClientHandler = new HttpClientHandler
                        {
                            Proxy = proxySettings,
                            PreAuthenticate = true,
                            UseDefaultCredentials = true,
                            UseProxy = true,
                        };

                        // A new client is built on every request, so proxy changes made through
                        // SetProxy take effect on the next call.
                        // The previous client is disposed with its handler and connections.
                        client.Dispose();
                        client = new HttpClient(httpClientHandler);
                        break;
                    case 1:
                        // Credentials are set on the process-wide default proxy object, so they
                        // also reach other code in the process that uses it.
                        IWebProxy defaultProxy = WebRequest.DefaultWebProxy;
                        if (proxy.authReq != 0)
                            defaultProxy.Credentials = new NetworkCredential(proxy.username, proxy.password);

                        var defaultProxyHandler = new HttpClientHandler
                        {
                            Proxy = defaultProxy,
                            PreAuthenticate = true,
                            UseDefaultCredentials = true,
                            UseProxy = true,
                        };

                        client.Dispose();
                        client = new HttpClient(defaultProxyHandler);
                        break;
                }
            }
            else
            {
                var httpClientHandler = new HttpClientHandler
                {
                    PreAuthenticate = true,
                    UseDefaultCredentials = true,
                    UseProxy = false
                };
                client.Dispose();
                client = new HttpClient(httpClientHandler);
            }


            try
            {
                // The request is resolved relative to url, not through BaseAddress, which a kept
                // client refuses once it has sent. Waiting on Result makes the COM call synchronous.
                var response = client.GetAsync(new Uri(new Uri(url), request)).Result;
                var content = response.Content.ReadAsStringAsync().Result;
                // Data holds this call's response body; a call with no response clears it below.
                Data = response.Content.ReadAsByteArrayAsync().Result;

                // Non-success codes such as 404 do not throw, so they are returned with their body
                // still stored in Data.
                return (Int32)response.StatusCode;
        }
            catch(Exception ex)
            {
                Data = null;
                // Blocking on Result wraps failures in an AggregateException; this unwraps it to a
                // WebException response when the chain holds one, and any other failure, such as a
                // timeout, reports 400.
                HttpWebResponse response = ((ex.InnerException as HttpRequestException)?.InnerException as WebException)?.Response as HttpWebResponse;
                return response is null ? 400 : (Int32)response.StatusCode;
            }


        }

        /// <summary>
        /// Returns the stored array itself, or null when no response was kept.
        /// </summary>
        public Byte[] Read()
        {
            return Data;
        }

        /// <summary>
        /// Returns false both when no body is stored and when writing throws; an existing file at
        /// path is replaced.
        /// </summary>
        public Boolean Write(String path)
        {
            if (Data != null)
            {
                try
                {
                    File.WriteAllBytes(path, Data);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else
                return false;
        }

        public Int32 ReadSize()
        {
            // Returns 0 before any response, after a call with no response, and for an empty body.
            return Data?.Length ?? 0;
        }
    }

    /// <summary>
    /// An IUnknown-based interface, so COM clients call through its vtable and the member order
    /// fixes the slot layout.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IToolkitAuthenticationClass
    {
        void SetProxy(String proxyName, String username, String password, String authHeader, Int32 proxyReq, Int32 proxyType, Int32 authReq, Int32 sourceType);
        Int32 GetRequest(String request, String url);
        Byte[] Read();
        Boolean Write(String path);
        Int32 ReadSize();
    }

    /// <summary>
    /// Sequential layout with 8-byte packing fixes field order if the struct is marshaled; here it
    /// only holds SetProxy's values.
    /// </summary>
    [ComVisible(true)]
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct Proxy
    {
        public String proxyName;
        public String username;
        public String password;
        public String authHeader;
        public Int32 proxyReq;
        public Int32 proxyType;
        public Int32 authReq;
        public Int32 sourceType;
    }
}
