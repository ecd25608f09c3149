/*
 * Fetches a small JSON health report over HTTPS and reduces it to one yes/no answer. Check
 * downloads the body under limits on size, content type and time, then passes it to Validate,
 * which enforces the exact schema. A malformed or unexpected report throws, so false means only
 * that a reported connection is down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Ralbenex.Oracle.Transport {
 public static class IntegrationProbe {
  public const string Endpoint="https://integrations.example/v1/integration-health";
  public static bool Validate(string body) {
   if(body==null||body.Length>16384) throw new InvalidDataException("Invalid integration status.");
   var serializer=new JavaScriptSerializer{MaxJsonLength=16384,RecursionLimit=4};
   var value=serializer.Deserialize<Dictionary<string,object>>(body);object schema,service,remote,serviceConnected,feedbackConnected,administrationConnected;
   // The report is rejected unless schemaVersion is the integer 1, service equals the expected
   // name, remoteAccessGranted is present and false, and all three connection flags are booleans.
   if(value==null||!value.TryGetValue("schemaVersion",out schema)||!(schema is int)||(int)schema!=1||!value.TryGetValue("service",out service)||!Object.Equals(service,"ralbenex-oracle-integrations")||!value.TryGetValue("remoteAccessGranted",out remote)||!(remote is bool)||(bool)remote||!value.TryGetValue("serviceConnected",out serviceConnected)||!(serviceConnected is bool)||!value.TryGetValue("feedbackConnected",out feedbackConnected)||!(feedbackConnected is bool)||!value.TryGetValue("administrationConnected",out administrationConnected)||!(administrationConnected is bool)) throw new InvalidDataException("Invalid integration status.");
   // True only when all three flags are true.
   return (bool)serviceConnected&&(bool)feedbackConnected&&(bool)administrationConnected;
  }
  public static bool Check() {
   // Redirects are not followed and no Windows credentials are sent; the overall timeout and the
   // per-read timeout are both 25 seconds.
   var request=(HttpWebRequest)WebRequest.Create(Endpoint);request.Method="GET";request.AllowAutoRedirect=false;request.UseDefaultCredentials=false;request.Timeout=25000;request.ReadWriteTimeout=25000;request.Accept="application/json";request.Headers[HttpRequestHeader.CacheControl]="no-cache";
   using(var response=(HttpWebResponse)request.GetResponse()){
    // With redirects off, a 3xx reply arrives here and fails the OK test. ContentLength is -1 when
    // the header is absent, which passes this test, so the read loop enforces the 16384-byte cap.
    if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>16384||!(response.ContentType??"").StartsWith("application/json",StringComparison.OrdinalIgnoreCase))throw new IOException("Integration check unavailable.");
    // The UTF-8 decoder is set to throw, so invalid bytes raise an exception instead of becoming
    // replacement characters.
    using(var stream=response.GetResponseStream())using(var memory=new MemoryStream()){byte[] buffer=new byte[2048];int count;while((count=stream.Read(buffer,0,buffer.Length))>0){if(memory.Length+count>16384)throw new IOException("Integration status exceeds bounds.");memory.Write(buffer,0,count);} return Validate(new UTF8Encoding(false,true).GetString(memory.ToArray()));} }
  }
 }
}
