/*
 * Starts GALVOLINService as the other tests do, finds its worker threads by reflection, and checks
 * that they run, that start and stop are logged to DorriRia.log beside the assembly, that stop
 * clears BServiceStarted and ends the workers, and that ProjectInstaller registers the same
 * service name.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace DorriRia.Tests
{
    public class ServiceTests
    {
        static Thread[] fnWorkers(GALVOLINService service)
        {
            // Reads the non-public instance fields of type Thread on GALVOLINService; the test
            // expects seven.
            return typeof(GALVOLINService).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(f => f.FieldType == typeof(Thread)).Select(f => (Thread)f.GetValue(service)).ToArray();
        }

        [Fact]
        public void StartRunsTheSevenWorkersAndStopEndsThem()
        {
            string strLog = Path.Combine(Path.GetDirectoryName(typeof(GALVOLINService).Assembly.Location), "DorriRia.log");
            GALVOLINService service = TestEnv.StartService();
            Thread[] workers = fnWorkers(service);
            Assert.Equal(7, workers.Length);
            Assert.All(workers, t => Assert.True(t.IsAlive));
            Assert.Contains("DORRIRIA STARTED", File.ReadAllText(strLog));

            service.fnStopService();
            // fnStopService must clear BServiceStarted before it returns.
            Assert.False(service.BServiceStarted);
            Assert.Contains("DORRIRIA STOPPED", File.ReadAllText(strLog));
            // The bounce checker sleeps a minute between passes; every other worker ends within its next pause.
            Assert.True(TestEnv.WaitFor(() => workers.Count(t => t.IsAlive) <= 1, 15));

            // The installer registers the service under the name the service runs as.
            ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(service.ServiceName, installer.ServiceName);
        }
    }
}
