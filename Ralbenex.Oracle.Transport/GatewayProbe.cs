/*
 * Confirms an endpoint is an Oracle relay by querying its HTTP health route. HealthUri turns wss
 * into https and anything else into http and sets the path to /health. Check sends a GET without
 * redirects and requires the exact body "Oracle relay\n".
 */
using System;
using System.IO;
using System.Net;

namespace Ralbenex.Oracle.Transport
{
    public static class GatewayProbe
    {
        public static Uri HealthUri(Uri endpoint)
        {
            RelayStream.ValidateEndpoint(endpoint); UriBuilder builder=new UriBuilder(endpoint);
            builder.Scheme=endpoint.Scheme=="wss"?"https":"http"; builder.Path="/health"; return builder.Uri;
        }
        public static void Check(Uri endpoint)
        {
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(HealthUri(endpoint));
            // Five-second limits for the request and for reads.
            request.Method="GET"; request.AllowAutoRedirect=false; request.Timeout=5000; request.ReadWriteTimeout=5000;
            using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())
            {
                if(response.StatusCode!=HttpStatusCode.OK || response.ContentLength>64) throw new IOException("Not an Oracle gateway health response.");
                using(Stream stream=response.GetResponseStream())
                using(MemoryStream body=new MemoryStream())
                {
                    byte[] buffer=new byte[65]; int count;
                    // Reads at most 65 bytes, one past the limit, so an oversized body is caught
                    // even when ContentLength is unknown (-1).
                    while((count=stream.Read(buffer,0,Math.Min(buffer.Length,65-(int)body.Length)))>0){ body.Write(buffer,0,count); if(body.Length>64) throw new IOException("Gateway health response is too large."); }
                    if(System.Text.Encoding.ASCII.GetString(body.ToArray())!="Oracle relay\n") throw new IOException("This endpoint did not identify an Oracle gateway.");
                }
            }
        }
    }
}
