/*
 * Checks that the installer's single ServiceInstaller uses the name the service reports; the
 * attribute below runs every test in the assembly one at a time.
 */
using System.Linq;
using System.ServiceProcess;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ORFLogToDBService.Tests
{
    public class ORFLogToDbServiceInstallerTests
    {
        [Fact]
        public void InstallerRegistersTheServiceUnderItsOwnName()
        {
            var serviceInstaller = new ORFLogToDbServiceInstaller().Installers.OfType<ServiceInstaller>().Single();

            Assert.Equal(new ORFLogToDbService().ServiceName, serviceInstaller.ServiceName);
        }
    }
}
