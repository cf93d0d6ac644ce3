using Microsoft.Web.Administration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using KMPUtility;
using System.IO;
using System.IO.Compression;

namespace KMPJobsLibrary
{
    public class Deployment
    {
        /// <summary>
        /// Captured once when the type is first used. The paths built below from
        /// AppDomain.CurrentDomain.BaseDirectory read the same value.
        /// </summary>
        private static string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Downloads a keystore to path, runs the directory command and reports JobComplete.
        /// JobComplete is sent even when nothing was downloaded. An exception before the final
        /// request means no JobComplete is sent, and errors are only logged. Always returns "".
        /// </summary>
        public string fetchAndDeploy(string requestId, string filename, string directory, string path, string jobId, string servername, int serverport, string username, string orgkey, string authToken)
        {
            try
            {
                KMPWebRequest kweb = new KMPWebRequest();
                String agentName = Dns.GetHostName();
                String RequestType = "fetchKeyStore";
                Dictionary<String, String> reqDataMap = new Dictionary<String, String>
                {
                    {$"RequestType",RequestType},
                    {$"jobId",jobId},
                    {$"reqId",requestId},
                    {$"agentname",agentName},
                    {$"username",username},
                    {$"orgKey",orgkey},
                    {$"authToken",authToken},
                };
                KMPWebRequest.HttpRequestMethod httpMethod = KMPWebRequest.HttpRequestMethod.HttpPost;
                string url = kweb.BuildApiUrl(servername, serverport, "https", "/servlet/AgentServlet");
                byte[] content = kweb.CallRequestForFile(url, httpMethod, reqDataMap, null, null, new CookieContainer());
                RegistryHandler registryHandler = new RegistryHandler();
                // The command runs before the downloaded bytes are written to path.
                String output = registryHandler.executeCommand(directory);
                Log.DebugLogMessage(" Fetch and deploy execution output:"+ output);

                if (content != null)
                {
                    File.WriteAllBytes(path, content);
                }

                RequestType = "JobComplete";
                Dictionary<String, String> reqDataMap1 = new Dictionary<String, String>
                {
                    {$"RequestType",RequestType},
                    {$"jobId",jobId},
                    {$"agentname",agentName},
                    {$"username",username},
                    {$"orgKey",orgkey},
                    {$"authToken",authToken},
                };
                kweb.CallRequest(url, httpMethod, reqDataMap1, null, null, new CookieContainer());
                return "";
            }
            catch(Exception e)
            {
                Log.InfoLogMessage("Error in fetch and deploy:"+e.ToString());
            }
            return "";
        }

        /// <summary>
        /// Runs task1 then task2 and reports JobComplete. If either throws, no report is sent and
        /// the error is only logged.
        /// </summary>
        public string challenge(String jobId, String jobName, String task1, String task2, String orgkey, String username, String servername, int serverport, string authToken)
        {
            try
            {
                RegistryHandler registryHandler = new RegistryHandler();
                registryHandler.executeCommand(task1);
                registryHandler.executeCommand(task2);


                String agentName = Dns.GetHostName();
                Dictionary<String, String> reqDataMap = new Dictionary<String, String>
                {
                    {$"RequestType","JobComplete"},
                    {$"agentname",agentName},
                    {$"os","Windows"},
                    {$"agentPath",AppDomain.CurrentDomain.BaseDirectory},
                    {$"scheduleInt","60"},
                    {"username",username},
                    {"orgKey",orgkey},
                    {"authToken",authToken},
					{"jobId",jobId}
				};

                KMPWebRequest kweb = new KMPWebRequest();
                string url = kweb.BuildApiUrl(servername, serverport, "https", "/servlet/AgentServlet");
                KMPWebRequest.HttpRequestMethod httpMethod = KMPWebRequest.HttpRequestMethod.HttpPost;
                kweb.CallRequest(url, httpMethod, reqDataMap, null, null, new CookieContainer());
                return "";
            }
            catch (Exception e)
            {
                Log.InfoLogMessage("Exception in challange:" + e.ToString());
            }
            return "";
        }

        /// <summary>
        /// Installs every "deployment..." entry of jobsData into Windows certificate stores and
        /// sends one combined status. Each entry appends "certId:code,", e.g. a keystore installed
        /// into both stores gives "101:36,101:26,". Keystore codes end in 6 and X509 codes end in
        /// 4. Negative codes mark failures.
        /// </summary>
        public string deploytoMSStore(dynamic jobsData, string servername, int serverport, String username, String orgkey,String jobName,string authToken)
        {
            String errorCode = "";
            String certId="";
            string jobId = "";

            try
            {
                // Names sort as text, so "deployment10" is processed before "deployment2".
                foreach (var deploy in ((JObject)jobsData).Properties().Where(p => p.Name.StartsWith("deployment")).OrderBy(p => p.Name))
                {
                    if (deploy.Name.StartsWith("deployment"))
                    {
                        var details = jobsData[deploy.Name];
                        string isKeyStore = Convert.ToString(details.isKeyStore);
                        string keyPass = Convert.ToString(details.keyPass);
                        certId = Convert.ToString(details.certid);
                        string comAcc = Convert.ToString(details.ComputerAcc);
                        // jobId is shared by all entries, so every entry downloads to the same
                        // "<jobId>.pfx" or "<jobId>.cer" file and overwrites the previous one.
                        // Entries must stay sequential.
                        jobId = Convert.ToString(jobsData.jobId);
                        string enableExport = Convert.ToString(details.enableExportPrivKey);
                        string storeName = Convert.ToString(details.StoreName);

                        string agentName = Dns.GetHostName();
                        KMPWebRequest web = new KMPWebRequest();

                        string url = web.BuildApiUrl(servername, serverport, "https", "/servlet/AgentServlet");

                        if (storeName == null) storeName = "My";
                        // The match is exact and case-sensitive. Any other value, including a
                        // missing flag, takes the X509 branch.
                        if (isKeyStore == "true")
                        {
                            try
                            {
                                String RequestType = "AGENT_MSSTORE_DEPLOY_KEYSTORE";
                                Dictionary<String, String> reqDataMap1 = new Dictionary<string, string>
                                {
                                    {$"RequestType",RequestType},
                                    {$"jobId",jobId },
                                    {$"certId",certId },
                                    {$"agentname",agentName },
                                    {$"scheduleInt","60"},
                                    {"username",username},
                                    {"orgKey",orgkey},
                                    {"authToken",authToken},
                                };
                                KMPWebRequest.HttpRequestMethod httpMethod = KMPWebRequest.HttpRequestMethod.HttpPost;
                                Log.DebugLogMessage("Gettting keystorefile from server for certId:" + certId);
                                byte[] content = web.CallRequestForFile(url, httpMethod, reqDataMap1, null, null, new CookieContainer());
                                if (content != null)
                                {
                                    File.WriteAllBytes(baseDirectory + jobId + ".pfx", content);
                                }
                                else
                                {
                                    Log.InfoLogMessage("PFx cannot be downlaoded from server for certid:" + certId);
                                    // Removing a file left by an earlier run means a failed
                                    // download cannot install an old certificate. The import below
                                    // then reports file-not-found as its status.
                                    File.Delete(baseDirectory + jobId + ".pfx");
                                }
                                string path = AppDomain.CurrentDomain.BaseDirectory + jobId + ".pfx";

                                Log.DebugLogMessage("JobId:" + jobId + " MSSTOREDELOYMENT:::::::::certId:" + certId + "Computerac:" + comAcc + ",Path:" + path + ",enableExport:" + enableExport + ",storeNme:" + storeName);

                               
                                // comAcc "3" installs into both LocalMachine and CurrentUser, each
                                // in its own try so one failure still lets the other run.
                                // Otherwise "1" means CurrentUser and any other value means
                                // LocalMachine.
                                if (comAcc == "3")
                                {
                                    try
                                    {
                                        String msg = AddPfxToMSStore(path, keyPass, enableExport, storeName, "LocalMachine");
                                        Log.InfoLogMessage(msg);
                                        errorCode = errorCode + certId + ":" + msg + ",";
                                    }
                                    catch (Exception e)
                                    {
                                        // AddPfxToMSStore reports most failures as a returned
                                        // "-36"/"-26" in msg, so this code is written only for
                                        // exceptions that escape it.
                                        errorCode = errorCode + certId + ":-36,";
                                        Log.InfoLogMessage("1:Exception in adding PFX to Store:" + comAcc + " for certId:" + certId + "," + e.Message);
                                    }

                                    try
                                    {
                                        String msg = AddPfxToMSStore(path, keyPass, enableExport, storeName, "CurrentUser");
                                        Log.InfoLogMessage(msg);
                                        errorCode = errorCode + certId + ":" + msg + ",";
                                    }
                                    catch (Exception e)
                                    {
                                        errorCode = errorCode + certId + ":-26,";
                                        Log.InfoLogMessage("1:Exception in adding PFX to Store:" + comAcc + " for certId:" + certId + "," + e.Message);
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        String msg;
                                        if (comAcc == "1") msg = AddPfxToMSStore(path, keyPass, enableExport, storeName, "CurrentUser");
                                        else msg = AddPfxToMSStore(path, keyPass, enableExport, storeName, "LocalMachine");
                                        if (comAcc == "1")
                                            errorCode = errorCode + certId + ":" + msg + ",";
                                        else
                                            errorCode = errorCode + certId + ":" + msg + ",";
                                    }
                                    catch (Exception e)
                                    {
                                        if (comAcc == "1")
                                            errorCode = errorCode + certId + ":-16,";
                                        else
                                            errorCode = errorCode + certId + ":-26,";
                                        Log.InfoLogMessage("2:Exception in adding PFX to Store:" + comAcc + " for certId:" + certId + "," + e.Message);
                                    }
                                }
                            }
                            catch (Exception e1)
                            {
                                errorCode = errorCode + certId + ":-6,";
                                Log.InfoLogMessage("3:Exception in adding PFX to Store:" + comAcc + " for certId:" + certId + "," + e1.Message);
                            }
                        }
                        else
                        {
                            try
                            {

                                String RequestType = "AGENT_MSSTORE_DEPLOY_X509";
                                Dictionary<String, String> reqDataMap1 = new Dictionary<string, string>
                                {
                                    {$"RequestType",RequestType},
                                    {$"jobId",jobId },
                                    {$"certId",certId },
                                    {$"agentname",agentName },
                                    {$"scheduleInt","60"},
                                    {"username",username},
                                    {"orgKey",orgkey},
                                    {"authToken",authToken},
                                };
                                KMPWebRequest.HttpRequestMethod httpMethod = KMPWebRequest.HttpRequestMethod.HttpPost;
                                byte[] content = web.CallRequestForFile(url, httpMethod, reqDataMap1, null, null, new CookieContainer());
                                if (content != null)
                                {
                                    File.WriteAllBytes(baseDirectory + jobId + ".cer", content);
                                }
                                else
                                {
                                    Log.InfoLogMessage("X509 certificate canotbe downlaoded from server for certId:" + certId);
                                    // After this the certificate constructor throws on the missing
                                    // file, giving "-14" or "-24".
                                    File.Delete(baseDirectory + jobId + ".cer");
                                }
                                string path = AppDomain.CurrentDomain.BaseDirectory + jobId + ".cer";


                                // Here "3" again means both stores, but addCerToMSStore reads "1"
                                // as LocalMachine and "2" as CurrentUser, unlike the keystore
                                // branch above.
                                if (comAcc == "3")
                                {
                                    //MAchine store
                                    try
                                    {
                                        String msg = addCerToMSStore(path, keyPass, false, storeName, "1");
                                        errorCode = errorCode + certId + ":" + msg + ",";

                                    }
                                    catch (Exception e)
                                    {
                                        errorCode = errorCode + certId + ":-14,";
                                        Log.InfoLogMessage("1:Exception in adding CER to Computer Store:" + comAcc + " for certId:" + certId + "," + e.Message);
                                    }
                                    try
                                    {
                                        String msg = addCerToMSStore(path, keyPass, false, storeName, "2");
                                        errorCode = errorCode + certId + ":" + msg + ",";
                                    }
                                    catch (Exception e)
                                    {
                                        errorCode = errorCode + certId + ":-24,";
                                        Log.InfoLogMessage("1:Exception in adding CER to User Store:" + comAcc + " for certId:" + certId + "," + e.Message);
                                    }



                                }
                                else
                                {
                                    try
                                    {
                                        String msg = addCerToMSStore(path, keyPass, false, storeName, comAcc);
                                        errorCode = errorCode + certId + ":" + msg + ",";
                                    }
                                    catch (Exception e)
                                    {
                                        if (comAcc == "1")
                                            errorCode = errorCode + certId + ":-14,";
                                        else
                                            errorCode = errorCode + certId + ":-24,";

                                        Log.InfoLogMessage("2:Exception in adding CER to Store:" + comAcc + " for certId:" + certId + "," + e.Message);
                                    }
                                }
                            }
                            catch (Exception e1)
                            {
                                errorCode = errorCode + certId + ":-34,";
                                Log.InfoLogMessage("3:Exception in adding CER to Store:" + comAcc + " for certId:" + certId + "," + e1.Message);
                            }
                        }
                    }
                }

                
                // jobName is passed as the request type. Any name other than the three known
                // deploy kinds is reported as an MSSTORE audit.
                updateDeployStatus(jobId, errorCode, jobName, username, orgkey, servername, serverport, authToken);
                Log.DebugLogMessage("Store Deployment finished for:" + certId);
                return "";
            }
            catch(Exception e)
            {
                // Also reached when the status report above throws. In that case a second report
                // goes out with ":-6," appended.
                errorCode = errorCode + certId + ":-6,";
                // jobId is read again from jobsData because the local copy stays empty if the
                // failure came before the first entry.
                updateDeployStatus(Convert.ToString(jobsData.jobId), errorCode, jobName, username, orgkey, servername, serverport, authToken);
                Log.InfoLogMessage("4:Exception in adding Certificate to Store for certId:" + certId + "," + e.Message);
            }
            return "";
        }



        /// <summary>
        /// Installs a public certificate from path. comAcc "1" selects LocalMachine and any other
        /// value selects CurrentUser. Returns "14" or "24" to match that choice. Failures surface
        /// as exceptions, which the caller turns into "-14"/"-24".
        /// </summary>
        public string addCerToMSStore(string path, string keyPass, bool enableExportPrivKey, String storeName, String comAcc)
        {
            // create cert instance

            X509Certificate2 mycert = new X509Certificate2(path);


           
                StoreLocation userAcc = StoreLocation.CurrentUser;
            // The "Location\Name" prefix is stripped only for the CurrentUser case. A LocalMachine
            // store name is used as given.
            if (comAcc == "1")
                userAcc = StoreLocation.LocalMachine;
            else if (storeName.Contains("\\"))
                storeName = storeName.Split('\\')[1];

           
            // open store
            using (X509Store store = new X509Store(storeName, userAcc))
            {
                store.Open(OpenFlags.ReadWrite);

                // add certificate
                store.Add(mycert);

                Log.InfoLogMessage("Certificate added to the store successfully to store: " + storeName + "  By User : " + Environment.UserName+"  Account:"+userAcc.ToString());

                if (comAcc == "1")   return "14";
                else                 return "24";
            }
        }

        /// <summary>
        /// Writes the certificate and/or keystore into the path directory under the given names,
        /// replacing files of the same name. Returns "certid:code," pairs: 1 means certificate
        /// written, 2 keystore only, 3 keystore with certificate requested, and -3 or -4 a failure,
        /// e.g. "7:1,7:3,". An exception outside both branches, such as a null flag, yields "".
        /// </summary>
        public string deployFileToPath(string jobId, string servername, int serverport, string certid, string path, string isX509, string isJKS, string certName, string jksName,string certfiletype,string username,String orgkey,string keystorefiletype,string jobName,string authToken)
        {
            string errorCode = "";
            try { 
                KMPWebRequest web = new KMPWebRequest();
                string url = web.BuildApiUrl(servername, serverport, "https", "/servlet/AgentServlet");
                string RequestType = "";
                string agentName = Dns.GetHostName();

                if (isX509.Equals("1"))
                {
                    try
                    {
                        RequestType = "AGENT_WINDOWS_DEPLOY_X509";
                        Dictionary<String, String> reqDataMap1 = new Dictionary<string, string>
                        {
                            {$"RequestType",RequestType},
                            {$"jobId",jobId },
                            {$"certId",certid },
                            {$"certFileType",certfiletype },
                            {$"agentname",agentName },
                            {$"scheduleInt","60"},
                            {"username",username},
                            {"orgKey",orgkey},
                            {"authToken",authToken},
                        };
                        KMPWebRequest.HttpRequestMethod httpMethod = KMPWebRequest.HttpRequestMethod.HttpPost;
                        Log.DebugLogMessage("GEtting certificate content for Windows deployment ,certid:" + certid);
                        byte[] content = web.CallRequestForFile(url, httpMethod, reqDataMap1, null, null, new CookieContainer());
                        if (content != null)
                        {
                            File.WriteAllBytes(path + "\\" + certName, content);
                        }
                        else
                            throw new Exception("No content from server for certId:" + certid);

                        
                        errorCode = errorCode + certid + ":1,";

                    }
                    catch (Exception e2)
                    {
                        errorCode = errorCode + certid + ":-3,";
                        Console.WriteLine(e2.ToString());
                    }

                }

                if (isJKS.Equals("1"))
                {
                    try
                    {
                        RequestType = "AGENT_WINDOWS_DEPLOY_KEYSTORE";
                        Dictionary<String, String> reqDataMap2 = new Dictionary<string, string>
                        {
                            {$"RequestType",RequestType},
                            {$"jobId",jobId },
                            {$"certId",certid },
                            {$"keyFileType",keystorefiletype },
                            {$"agentname",agentName },
                            {$"scheduleInt","60"},
                            {"username",username},
                            {"orgKey",orgkey},
                            {"authToken",authToken},
                        };
                        KMPWebRequest.HttpRequestMethod httpMethod = KMPWebRequest.HttpRequestMethod.HttpPost;
                        Log.DebugLogMessage("GEtting keystore for Widnow deployment for certId:" + certid);
                        byte[] content = web.CallRequestForFile(url, httpMethod, reqDataMap2, null, null, new CookieContainer());
                        if (content != null)
                        {
                            File.WriteAllBytes(path + "\\" + jksName, content);
                        }
                        else
                            throw new Exception("No content from server for certId:" + certid);

                        // This tests the request flags, not the certificate result, so a failed
                        // certificate plus a written keystore gives "7:-3,7:3,".
                        if (isJKS.Equals("1") && isX509.Equals("1"))
                            errorCode = errorCode + certid + ":3,";
                        else
                            errorCode = errorCode + certid + ":2,";

                    }
                    catch (Exception e2)
                    {
                        errorCode = errorCode + certid + ":-4,";
                        Log.DebugLogMessage("Exception while deploying file to path:" + e2.Message);
                    }
                }
            }
            catch (Exception e1)
            {
                Log.InfoLogMessage("Exception in deployinging certificate file to path:"+e1.Message);
            }
            return errorCode;
        }

        //IIS Bind handling
        public string deployForIISBinding(string jobId, string servername, int serverport, String username, String orgkey, string certid, string iskeyStore, string keypass, string accType, string enableExportPrivKey,string authToken)
        {
            // Installs the job's PFX into LocalMachine\My, gets binding details from the server's
            // reply to an audit request, then applies them through IIS. Returns "bindId:result,",
            // or "bindId:1," on any exception. bindId is empty if the failure came before it was
            // parsed.
            Log.DebugLogMessage("IISbinding started....");
            string errorCode = "";
            string bindId="" ;
            try
            {
                //Fetch the pfx file for the certid
                KMPWebRequest web = new KMPWebRequest();
                string url = web.BuildApiUrl(servername, serverport, "https", "/servlet/AgentServlet");
                string RequestType = "";
                string agentName = Dns.GetHostName();

                RequestType = "AGENT_MSSTORE_DEPLOY_KEYSTORE";
                Dictionary<String, String> reqDataMap1 = new Dictionary<string, string>
                {
                    {$"RequestType",RequestType},
                    {$"jobId",jobId },
                    {$"certId",certid },
                    {$"agentname",agentName },
                    {$"scheduleInt","60"},
                    {"username",username},
                    {"orgKey",orgkey },
                    {"authToken",authToken},
                };
                KMPWebRequest.HttpRequestMethod httpMethod = KMPWebRequest.HttpRequestMethod.HttpPost;
                Log.DebugLogMessage("Getting keystore from Server for IISBinding for certId:"+certid);
                byte[] content = web.CallRequestForFile(url, httpMethod, reqDataMap1, null, null, new CookieContainer());

              
                    if (content != null)
                    {
                        File.WriteAllBytes(baseDirectory + jobId + ".pfx", content);

                    }
                string path = AppDomain.CurrentDomain.BaseDirectory + jobId + ".pfx";

                //now call addpfxtosotre and load into store.
                String status = AddPfxToMSStore(path, keypass, "false", "My", "LocalMachine");
                // The install status is only logged. The binding is attempted even when the import
                // failed.
                Log.DebugLogMessage("IISBinding store deployment status for certId:"+certid+" => "+status);
                RequestType = "AGENT_DEPLOY_IISBINDING_AUDIT";
                // "certid:16" is sent in the audit request before the binding is tried, whatever
                // the install status was.
                errorCode = certid + ":16";
                Dictionary<String, String> reqDataMap = new Dictionary<String, String>
                {
                    {$"RequestType",RequestType},
                    {$"jobId",jobId},
                    {$"deployStatus",errorCode},
                    {$"agentname",agentName},
                    {$"scheduleInt","60"},
                    {"username", username },
                    {"orgKey", orgkey },
                    {"authToken", authToken }
                };
                String resp = web.CallRequest(url, KMPWebRequest.HttpRequestMethod.HttpPost, reqDataMap, null, null, new CookieContainer());
                Log.DebugLogMessage("IISResponse:" + resp);
                string[] sep = new string[] { "\n" };
                // The reply is read as lines with blank ones dropped. Entry 1 (zero-based) holds
                // the binding id and entry 2 the tab-separated binding fields. Fewer than three
                // entries throws and ends in the catch below.
                string[] allData = resp.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                bindId = allData[1].Trim();
                // The lookbehind tests the tab just matched, which is never U+00A0, so the split
                // happens at every tab.
                string separator2 = @"\t(?<!\u00A0)";
                string[] data = Regex.Split(allData[2], separator2);
                // Fields 0 and 3 are not used. Any field past the end of the line becomes "".
                string username1 = data.Length > 1 ? data[1].Trim(' ', '"', '\u00A0') : "";
                string sitename = data.Length > 2 ? data[2].Trim('"') : "";
                string hostname = data.Length > 4 ? data[4].Trim('"') : "";
                string thumbprint = data.Length > 5 ? data[5].Trim('"') : "";
                string bindingInfo = data.Length > 6 ? data[6].Trim('"') : "";
                string restartService = data.Length > 7 ? data[7].Trim('"') : "";
                // Lines are split on \n only, so a CRLF reply leaves \r on the last field.
                string sniValue = data.Length > 8 ? data[8].Trim('"').TrimEnd('\r') : "";

                IIS iis = new IIS();
                Log.DebugLogMessage("Going to add/update IISBind: siteName:" + sitename + ",   bindId:" + bindId + ",thumbPrint:" + thumbprint + ",bindingInfo:" + bindingInfo + ",restart:" + restartService + ",sniValue:" + sniValue);
                int output = iis.addorUpdateBinding(username1, sitename, bindId, hostname, thumbprint, bindingInfo, restartService, sniValue);

                errorCode = bindId + ":" + output.ToString() + ",";
                Log.DebugLogMessage("Add/Update IISBinding successful" + bindingInfo);
            }
            catch (Exception e1)
            {
                errorCode = bindId + ":1,";
                Log.InfoLogMessage("Exception in add/update iisbinding" + e1.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Posts deployStatus as bindingStatus under the fixed IIS_BINDING_AUDIT type. Request
        /// failures propagate to the caller.
        /// </summary>
        public string updateBindStatus(String jobId, String deployStatus, String reqType, String username, String orgkey, string servername, int serverport,string authToken)
        {

            KMPWebRequest web = new KMPWebRequest();
            string url = web.BuildApiUrl(servername, serverport, "https", "/servlet/AgentServlet");
            string agentName = Dns.GetHostName();
            KMPWebRequest.HttpRequestMethod httpMethod = KMPWebRequest.HttpRequestMethod.HttpPost;

            Dictionary<String, String> reqDataMap = new Dictionary<String, String>
                {
                    {$"RequestType","IIS_BINDING_AUDIT" },
                    {$"jobId",jobId},
                    {$"bindingStatus",deployStatus},
                    {$"agentname",agentName},
                    {$"scheduleInt","60"},
                    {"username",username},
                    {"orgKey",orgkey},
                    {"authToken",authToken},
                };

            web.CallRequest(url, httpMethod, reqDataMap, null, null, new CookieContainer());


            return "";
        }



        /// <summary>
        /// Maps the job kind to its audit request type and posts deployStatus. There is no catch,
        /// so a failed request throws to the caller.
        /// </summary>
        public String updateDeployStatus(String jobId, String deployStatus,String reqType,String username,String orgkey,string servername,int serverport,string authToken)
        {
            String RequestType = "";
           if(reqType == "AGENT_DEPLOY_WINDOWS")
                RequestType = "AGENT_DEPLOY_WINDOWS_AUDIT";
            else if(reqType=="AGENT_DEPLOY_IIS")
                RequestType = "AGENT_DEPLOY_IIS_AUDIT";
             else if (reqType == "AGENT_DEPLOY_IISBINDING")
                RequestType = "AGENT_DEPLOY_IISBINDING_AUDIT";
            else
                RequestType = "AGENT_DEPLOY_MSSTORE_AUDIT";

           
                KMPWebRequest web = new KMPWebRequest();
                string url = web.BuildApiUrl(servername, serverport, "https", "/servlet/AgentServlet");
                string agentName = Dns.GetHostName();
                KMPWebRequest.HttpRequestMethod httpMethod = KMPWebRequest.HttpRequestMethod.HttpPost;

                Dictionary<String, String> reqDataMap = new Dictionary<String, String>
                {
                    {$"RequestType",RequestType},
                    {$"jobId",jobId},
                    {$"deployStatus",deployStatus},
                    {$"agentname",agentName},
                    {$"scheduleInt","60"},
                    {"username",username},
                    {"orgKey",orgkey},
                    {"authToken",authToken},
                };

                web.CallRequest(url, httpMethod, reqDataMap, null, null, new CookieContainer());
                


            return "";
        }


        public String AddPfxToMSStore(string filePath, string password, String enableExport,string storeName,String userAccOrLocalMachine)
        {
            
            // LocalMachine requests, in any letter case, go to the chain-aware importer. The rest
            // of this method handles the other location.
            if(userAccOrLocalMachine.Equals("LocalMachine",StringComparison.OrdinalIgnoreCase))
            {
                return AddPfxChainToMSStore(filePath, password, enableExport, storeName, userAccOrLocalMachine);

            }

            try
            {
                // Ensure the file exists
                if (!File.Exists(filePath))
                {
                    // This text, not a numeric code, becomes the certificate's status in
                    // deploytoMSStore.
                    return "Error: File not found - " + filePath;
                }

                // Key Storage Flags
                X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.PersistKeySet;
                // Only the word "true", in any case, makes the private key exportable.
                if (enableExport.Equals("true",StringComparison.OrdinalIgnoreCase))
                {
                    keyStorageFlags |= X509KeyStorageFlags.Exportable;
                }

                if (userAccOrLocalMachine.Equals("LocalMachine", StringComparison.OrdinalIgnoreCase))
                {
                    keyStorageFlags |= X509KeyStorageFlags.MachineKeySet;
                }
                else
                    {
                    keyStorageFlags |= X509KeyStorageFlags.UserKeySet;
                    // Same "Location\Name" handling as the chain importer, e.g. "CurrentUser\My"
                    // becomes "My".
                    if (storeName.Contains("\\"))
                        storeName = storeName.Split('\\')[1];
                }
                

                // Load the certificate from the PFX file
                X509Certificate2 cert = new X509Certificate2(filePath, password, keyStorageFlags);

                StoreLocation userAcc = userAccOrLocalMachine.Equals("LocalMachine", StringComparison.OrdinalIgnoreCase) ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
                

                using (X509Store store = new X509Store(storeName,userAcc))
                {
                    store.Open(OpenFlags.ReadWrite);

                    // Add certificate
                    store.Add(cert);
                    store.Close();
                    
                }
                Log.InfoLogMessage("Success: Certificate installed with Thumbprint - " + cert.Thumbprint + " Account:" + userAccOrLocalMachine + " By User : " + Environment.UserName);

                return userAccOrLocalMachine.Equals("LocalMachine") ? "36" : "26";
            }
            catch(Exception e2)
            {
                Log.InfoLogMessage("exception in deploying certificate to "+storeName+"With Account:"+userAccOrLocalMachine+" Exception is:"+e2.StackTrace);

                return userAccOrLocalMachine.Equals("LocalMachine") ? "-36" : "-26";
            }

        }

        /// <summary>
        /// Installs the leaf into storeName, then places the PFX's other certificates into Root or
        /// CA. Returns "36"/"26" on success, "-36"/"-26" on an exception, or an "Error: ..." text
        /// for rejected input. The caller records whichever comes back as the certificate's status.
        /// </summary>
        private string AddPfxChainToMSStore(string filePath, string password, string enableExport, string storeName, string userAccOrLocalMachine)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return "Error: File not found - " + filePath;
                }

                if (string.IsNullOrWhiteSpace(storeName))
                {
                    return "Error: Invalid store name.";
                }

                // Only this path rejects a blank password. The CurrentUser path in AddPfxToMSStore
                // passes it on to the loader.
                if (string.IsNullOrWhiteSpace(password))
                {
                    return "Error: Password is empty.";
                }

                // Accepts "Location\Name" and keeps the part after the first backslash. For
                // example, "LocalMachine\My" becomes "My" and "A\B\C" becomes "B". A blank second
                // part leaves the name unchanged.
                if (storeName.Contains("\\"))
                {
                    string[] parts = storeName.Split('\\');
                    if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]))
                    {
                        storeName = parts[1];
                    }
                }

                StoreLocation storeLocation = userAccOrLocalMachine.Equals("LocalMachine", StringComparison.OrdinalIgnoreCase)
                    ? StoreLocation.LocalMachine
                    : StoreLocation.CurrentUser;

                // PersistKeySet keeps the imported private key after this object is released, so
                // the stored certificate stays usable with its key.
                X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.PersistKeySet;
                if (enableExport.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    keyStorageFlags |= X509KeyStorageFlags.Exportable;
                }

                // The key container follows the store location, so the key lives in the same scope
                // as the store entry.
                if (userAccOrLocalMachine.Equals("LocalMachine", StringComparison.OrdinalIgnoreCase))
                {
                    keyStorageFlags |= X509KeyStorageFlags.MachineKeySet;
                }
                else
                {
                    keyStorageFlags |= X509KeyStorageFlags.UserKeySet;
                }

                X509Certificate2 leafCert = new X509Certificate2(filePath, password, keyStorageFlags);

                using (X509Store store = new X509Store(storeName, storeLocation))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(leafCert);
                    store.Close();
                }

                Log.InfoLogMessage("Success: Certificate installed with Thumbprint - " + leafCert.Thumbprint + " HasPrivateKey: " + leafCert.HasPrivateKey + " Account:" + userAccOrLocalMachine + " By User : " + Environment.UserName);

                X509Certificate2Collection allCerts = new X509Certificate2Collection();
                // The collection holds every certificate in the PFX, the leaf included, loaded a
                // second time with the same password and flags.
                allCerts.Import(filePath, password, keyStorageFlags);
                foreach (X509Certificate2 c in allCerts)
                {
                    // The leaf is matched by thumbprint and skipped because it was already added
                    // to storeName above.
                    if (c == null || c.Thumbprint == leafCert.Thumbprint)
                        continue;

                    // "Root" and "CA" are the Windows trusted-root and intermediate store names.
                    // Chain certificates go there under the leaf's location, not into storeName.
                    string chainStoreName = IsRootCertificate(c) ? "Root" : "CA";

                    try
                    {
                        using (X509Store chainStore = new X509Store(chainStoreName, storeLocation))
                        {
                            chainStore.Open(OpenFlags.ReadWrite);
                            chainStore.Add(c);
                            chainStore.Close();
                        }

                        Log.InfoLogMessage("Chain import: Chain cert installed with Thumbprint - " + c.Thumbprint + " Store: " + storeLocation.ToString() + "\\" + chainStoreName);
                    }
                    catch (Exception chainStoreException)
                    {
                        // A chain certificate that cannot be added is only logged. The loop
                        // continues and the method still reports success for the leaf.
                        Log.InfoLogMessage("Chain import: could not add chain cert " + c.Thumbprint + " to " + chainStoreName + " : " + chainStoreException.Message);
                    }
                }

                return userAccOrLocalMachine.Equals("LocalMachine") ? "36" : "26";
            }
            catch (Exception ex)
            {
                Log.InfoLogMessage("Exception in Store Deployment:: on " + userAccOrLocalMachine + "  Exception is:" + ex.Message + Environment.NewLine + ex.StackTrace);
                return userAccOrLocalMachine.Equals("LocalMachine") ? "-36" : "-26";
            }
        }

        private static bool IsRootCertificate(X509Certificate2 cert)
        {
            // Subject and issuer are compared as raw DER bytes, so a self-issued certificate whose
            // two names are encoded differently counts as non-root and goes to the CA store.
            if (!cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData))
            {
                return false;
            }

            var basic = cert.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
            // A self-issued certificate with no basic-constraints extension is treated as a root.
            // One that carries the extension must also have the CA flag set.
            return basic == null || basic.CertificateAuthority;
        }
    }
}
