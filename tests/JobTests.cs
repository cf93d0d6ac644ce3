using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KMPJobsLibrary.Tests
{
    // Each job through Deployment against the running stand-in server
    public class JobTests
    {
        private readonly Deployment deployment = new Deployment();
        /// <summary>
        /// A new GUID-named directory is made per instance, and xUnit creates one instance per
        /// test, so no two tests write to the same folder.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        // What the server was told for the job, a line a request
        private static string Told(string jobId)
        {
            // The added tab lets a jobId in the last field match as well. It also stops "jobId=x"
            // from matching a line for "jobId=x1".
            return string.Join("\n", File.ReadAllLines(TestData.File("requests.log")).Where(l => (l + "\t").Contains("\tjobId=" + jobId + "\t")));
        }

        private string Job(string jobId)
        {
            // For example, "fetch" becomes "fetch-" followed by this test's GUID folder name.
            return jobId + "-" + Path.GetFileName(folder);
        }

        private void DeploytoMSStore(string jobId, string deployments)
        {
            JObject job = JObject.Parse(deployments);
            // The job ID travels inside the JSON, which is where deploytoMSStore reads it for its
            // audit request.
            job["jobId"] = jobId;
            deployment.deploytoMSStore(job, "localhost", TestData.Port, "admin", "org", "AGENT_DEPLOY_MSSTORE", "token");
        }

        [Fact]
        public void FetchAndDeployWritesTheKeystoreAndRunsTheCommand()
        {
            string jobId = Job("fetch");
            deployment.fetchAndDeploy("c1.pfx", "c1.pfx", "echo deployed > " + folder + "/ran", folder + "/keystore.pfx", jobId, "localhost", TestData.Port, "admin", "org", "token");

            Assert.Equal(File.ReadAllBytes(TestData.File("c1.pfx")), File.ReadAllBytes(folder + "/keystore.pfx"));
            Assert.Equal("deployed", File.ReadAllText(folder + "/ran").Trim());
            // The JobComplete request must carry this jobId as its very next field.
            Assert.Contains("RequestType=JobComplete\tjobId=" + jobId, Told(jobId));
        }

        [Fact]
        public void ChallengeRunsBothCommands()
        {
            string jobId = Job("challenge");
            deployment.challenge(jobId, "challenge", "echo one > " + folder + "/1", "echo two > " + folder + "/2", "org", "admin", "localhost", TestData.Port, "token");

            Assert.Equal("one", File.ReadAllText(folder + "/1").Trim());
            Assert.Equal("two", File.ReadAllText(folder + "/2").Trim());
            // StartsWith shows that the first request logged for the job is JobComplete.
            Assert.StartsWith("RequestType=JobComplete\t", Told(jobId));
        }

        [Fact]
        public void DeploytoMSStorePutsEachDeploymentInItsStoreAndReportsTheStatus()
        {
            string jobId = Job("msstore");
            DeploytoMSStore(jobId, "{deployment1: {certid: 'c1', isKeyStore: 'true', keyPass: 'secret', ComputerAcc: '1', enableExportPrivKey: 'false', StoreName: 'My'},"
                + " deployment2: {certid: 'c2', isKeyStore: 'false', keyPass: '', ComputerAcc: '2', enableExportPrivKey: 'false', StoreName: 'CA'}}");

            TestData.AssertInStore(StoreLocation.CurrentUser, "My", TestData.Thumbprint("c1.cer"));
            TestData.AssertInStore(StoreLocation.CurrentUser, "CA", TestData.Thumbprint("c2.cer"));
            // The statuses come in deployment order, each certid with its code and a trailing
            // comma.
            Assert.Contains("RequestType=AGENT_DEPLOY_MSSTORE_AUDIT\tjobId=" + jobId + "\tdeployStatus=c1:26,c2:24,", Told(jobId));
        }

        [Fact]
        public void DeployFileToPathWritesTheCertificateAndTheKeystore()
        {
            // There are two entries, first for the .cer and then for the .pfx. For "none" the
            // server has no file and answers an empty body, so both codes come back negative.
            Assert.Equal("c1:1,c1:3,", deployment.deployFileToPath(Job("files"), "localhost", TestData.Port, "c1", folder, "1", "1", "leaf.cer", "leaf.pfx", "cer", "admin", "org", "pfx", "files", "token"));
            Assert.Equal(File.ReadAllBytes(TestData.File("c1.cer")), File.ReadAllBytes(folder + "/leaf.cer"));
            Assert.Equal(File.ReadAllBytes(TestData.File("c1.pfx")), File.ReadAllBytes(folder + "/leaf.pfx"));
            Assert.Equal("none:-3,none:-4,", deployment.deployFileToPath(Job("files"), "localhost", TestData.Port, "none", folder, "1", "1", "none.cer", "none.pfx", "cer", "admin", "org", "pfx", "files", "token"));
        }

        [Fact]
        public void DeployForIISBindingPutsThePfxInTheMachineStoreAndBindsTheSite()
        {
            string jobId = Job("iis");
            TestData.WriteSites();
            // The fields, in order, are bindId b7, the user, the site, certId c1, the host, the
            // binding information, restart "true", SNI "1" and the pfx password. That is why the
            // test expects sslFlags 1 and a started site.
            File.WriteAllText(TestData.File(jobId + ".binding"), "b7\tadmin\tDefault Web Site\tc1\tleaf.test\t*:443:leaf.test\ttrue\t1\tsecret\n");

            // The result is the bindId from the audit answer followed by addorUpdateBinding's 0.
            Assert.Equal("b7:0,", deployment.deployForIISBinding(jobId, "localhost", TestData.Port, "admin", "org", "c1", "true", "secret", "3", "false", "token"));
            TestData.AssertInStore(StoreLocation.LocalMachine, "My", TestData.Thumbprint("c1.cer"));
            XElement binding = Assert.Single(TestData.HttpsBindings());
            // Both the thumbprint and the stub's stored hash are upper-case hex, so they compare
            // as plain strings.
            Assert.Equal(TestData.Thumbprint("c1.cer"), (string)binding.Attribute("certificateHash"));
            Assert.Equal("1", (string)binding.Attribute("sslFlags"));
            // The binding's parent is bindings, and its parent is the site whose state the restart
            // set.
            Assert.Equal("Started", (string)binding.Parent.Parent.Attribute("state"));
        }

        [Fact]
        public void UpdateDeployStatusSendsTheAuditTypeOfTheJobsType()
        {
            string jobId = Job("status");
            foreach (string type in new[] { "AGENT_DEPLOY_WINDOWS", "AGENT_DEPLOY_IIS", "AGENT_DEPLOY_IISBINDING", "AGENT_DEPLOY_MSSTORE" })
                deployment.updateDeployStatus(jobId, type, type, "admin", "org", "localhost", TestData.Port, "token");

            // Each audit type is the job type plus "_AUDIT", in the order sent. The first field of
            // each logged line is cut after "RequestType=".
            Assert.Equal(new[] { "AGENT_DEPLOY_WINDOWS_AUDIT", "AGENT_DEPLOY_IIS_AUDIT", "AGENT_DEPLOY_IISBINDING_AUDIT", "AGENT_DEPLOY_MSSTORE_AUDIT" },
                Told(jobId).Split('\n').Select(l => l.Split('\t')[0].Substring("RequestType=".Length)));
        }

        [Fact]
        public void UpdateBindStatusSendsTheBindingAudit()
        {
            string jobId = Job("bind");
            deployment.updateBindStatus(jobId, "b7:0,", "", "admin", "org", "localhost", TestData.Port, "token");
            Assert.StartsWith("RequestType=IIS_BINDING_AUDIT\tjobId=" + jobId + "\tbindingStatus=b7:0,", Told(jobId));
        }

        [Fact]
        public void DeploytoMSStoreReportsCertificatesTheServerHasNoFileForAndABrokenDeployment()
        {
            string jobId = Job("missing");
            // each after one that the server has a file for, whose file must not stand in for it
            DeploytoMSStore(jobId, "{deployment1: {certid: 'c1', isKeyStore: 'true', keyPass: 'secret', ComputerAcc: '1', enableExportPrivKey: 'false', StoreName: 'My'},"
                + " deployment2: {certid: 'none', isKeyStore: 'true', keyPass: 'secret', ComputerAcc: '1', enableExportPrivKey: 'false', StoreName: 'My'},"
                + " deployment3: {certid: 'c2', isKeyStore: 'false', keyPass: '', ComputerAcc: '2', enableExportPrivKey: 'false', StoreName: 'CA'},"
                + " deployment4: {certid: 'none', isKeyStore: 'false', keyPass: '', ComputerAcc: '2', enableExportPrivKey: 'false', StoreName: 'CA'}, deployment5: 'broken'}");

            // A keystore with no server file fails loading at the path where the job's pfx is
            // written, which is the base directory plus jobId plus ".pfx". The certificate case
            // gives -24, and the string-valued deployment5 still gets its own entry, last.
            Assert.Contains("deployStatus=c1:26,none:Error: File not found - " + AppDomain.CurrentDomain.BaseDirectory + jobId + ".pfx,c2:24,none:-24,none:-6,", Told(jobId));
        }

        [Fact]
        public void JobsAnswerAServerThatCannotBeReached()
        {
            // Port 1 is unreachable. The file jobs still answer negative codes, the binding job
            // answers an empty bindId with 1, the status update lets WebException out, and nothing
            // reaches the folder.
            Assert.Equal("c1:-3,c1:-4,", deployment.deployFileToPath("j", "localhost", 1, "c1", folder, "1", "1", "leaf.cer", "leaf.pfx", "cer", "admin", "org", "pfx", "files", "token"));
            Assert.Equal(":1,", deployment.deployForIISBinding("j", "localhost", 1, "admin", "org", "c1", "true", "secret", "3", "false", "token"));
            Assert.Throws<WebException>(() => deployment.updateDeployStatus("j", "c1:26,", "AGENT_DEPLOY_MSSTORE", "admin", "org", "localhost", 1, "token"));
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
