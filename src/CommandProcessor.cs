/*
 * Runs one JSON command from a web client and returns an AgentResponse. ExecuteJsonCommand parses
 * the request and first passes it to CheckAgainstWhiteList, which matches the caller's host and
 * live certificate hash against allowed_hosts.txt. Only after that check does it call
 * ExecuteMethodByName, which finds the public CommandMethods method with the command's name,
 * builds its arguments and invokes it on a new instance. Any exception along this path becomes a
 * FAILED response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace IFSAurenaAgent
{
  class CommandProcessor
  {
    private AgentLogger logger;
    private AurenaAgentTrayApp app;
    /// <summary>
    /// Each line is read as "url,certhash" and the file is loaded when the processor is
    /// constructed, so a missing file makes construction throw.
    /// </summary>
    private List<String> whiteList = File.ReadAllLines("allowed_hosts.txt").ToList();
    private bool whiteListChecked = false;
    public CommandProcessor(AgentLogger logger, AurenaAgentTrayApp app)
    {
      this.logger = logger;
      this.app = app;
    }

    public AgentResponse ExecuteJsonCommand(String json)
    {
      AgentResponse result = new AgentResponse();

      // A null payload gives null, but a payload with no command name gives an empty response with
      // no status.
      if(json != null){
        dynamic request = JsonConvert.DeserializeObject(json);
        String method = (String)request.command.name;
        AgentContext context = new AgentContext(request.context);
        dynamic args = request.command.args;

        String version = (String)request.command.requiredversion;
        if (!String.IsNullOrEmpty(method)){
          logger.log("Executing method:" + method);

          result.method = method;
          try{
            this.CheckAgainstWhiteList(request);
            result.value = ExecuteMethodByName(method, args, context, ref version);
            result.status = "SUCCESS";
            result.version = version;
            result.guid = context.guid;
            logger.log("Execution SUCCESSFUL!");
          }catch (Exception e){
            // Invoke wraps the command's own exception in a TargetInvocationException, so the
            // inner message is the one reported.
            result.value = e.InnerException != null ? e.InnerException.Message : e.Message;
            result.status = "FAILED";
            // If the failure comes before VERSION is read, this is still the requiredversion the
            // client sent.
            result.version = version;
            result.guid = context.guid;
            logger.log("Execution FAILED! " + result.value);
          }
        }
        return result;
      }else
        return null;
    }

    [STAThread]
    private object ExecuteMethodByName(String method, dynamic args, dynamic context, ref string version){
      Type commandMethodsType = Type.GetType("IFSAurenaAgent.CommandMethods");
      // A fresh CommandMethods is built for each command, bound to this request's context.
      dynamic instance = Activator.CreateInstance(commandMethodsType, this.logger, context, this.app);
      
      MethodInfo info = commandMethodsType.GetMethod(method);
      if (info == null){
        throw new System.Exception("Illegal Agent Command: The command was not found. Either you have misspelled it or you do not have access to execute it.");
      }

      // A JSON array maps to parameters by position, for example one value for two parameters
      // gives [value, ""]. A JSON object maps by property name, with values passed as strings.
      if (args.GetType() == typeof(JArray)){
        List<object> values = new List<object>();
        int i = 0;
        foreach (ParameterInfo pm in info.GetParameters()){
          if (args.Count > i){
            values.Add(args[i].ToObject<object>());
          }
          else
          {
            values.Add(string.Empty);
          }
          ++i;
        }
        args = values.ToArray();
      }else{
        List<object> values = new List<object>();
        foreach (ParameterInfo pi in info.GetParameters()){
          bool found = false;
          foreach (JProperty property in args)
          {
            if(property.Name == pi.Name){
              values.Add(property.Value.ToString());
              found = true;
            }
          }
          if(!found){
            values.Add(string.Empty);
          }
        }
        args = values.ToArray();
      }
      version = (String)commandMethodsType.GetField("VERSION").GetValue(instance);
      return info.Invoke(instance, args);
    }

    private void CheckAgainstWhiteList(dynamic request){
      String method = (String)request.command.name;

      String url = (String)request.context.url;

      // Hello skips every check, so unlisted hosts can still reach it.
      if ("Hello".Equals(method)){
        return;
      }
      if (url.IndexOf('/', 9) != -1){
        url = url.Substring(0, url.IndexOf('/', 9));
      }
      IFSOdataProvider oProvider = new IFSOdataProvider(url, logger);
      string certHash = oProvider.getRemoteCertificateHash();

      String host = new Uri(url, UriKind.RelativeOrAbsolute).Host;
      // Only https entries are kept, and the filtered list replaces the field for later calls.
      whiteList = whiteList.Where(s => s.Split(',')[0].ToLower().StartsWith("https")).ToList();
      // Host names are compared case-insensitively and the first matching entry wins.
      string hostAllowedConfiguration = whiteList.Find(s=> new Uri(s.Split(',')[0], UriKind.RelativeOrAbsolute).Host.Equals(host,StringComparison.OrdinalIgnoreCase));
      if (hostAllowedConfiguration != null){
        if (!hostAllowedConfiguration.Split(',')[1].Equals(certHash)){
          app.setProblem("Security Error: Certificate is missmatching.");
          throw new Exception(String.Format("Security Error: Requests from {0} are not trusted. Certificate is missmatching. Please install the IFS Aurena Agent again for this server.", new Uri(url, UriKind.RelativeOrAbsolute).Host));
        }
      }
      else
      {
        app.setProblem("Security Error: Requests from host are not trusted.");
        throw new Exception(String.Format("Security Error: Requests from {0} are not trusted. Please install the IFS Aurena Agent again for this host.", host));
      }
      String svc = (String)request.context.svc;
      // The service URL must lie under the same trimmed base URL as the caller.
      if (!String.IsNullOrEmpty(svc) && !svc.StartsWith(url + "/", StringComparison.OrdinalIgnoreCase)){
        app.setProblem("Security Error: Requests to another host are not trusted.");
        throw new Exception(String.Format("Security Error: Requests to {0} are not trusted. The service is not on {1}.", svc, host));
      }
      whiteListChecked = true;
    }

    internal static string GetCertificateHash(String url){
      // This sets TLS 1.2 for the whole process, not just this request. The certificate is read
      // from the service point once the response has been received, and returned as a hex hash.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

      var request = (HttpWebRequest)WebRequest.Create(url);
      var response = (HttpWebResponse)request.GetResponse();
      response.Close();
      return request.ServicePoint.Certificate.GetCertHashString();
    }
  }
}
