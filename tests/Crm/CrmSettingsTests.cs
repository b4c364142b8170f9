/*
 * Tests for the CRM settings singleton, the Common logging helpers and the plugin settings reader,
 * run against the test configuration and fixed log file paths. The first test reads the CRM web
 * service values. The second changes the shared LoggingMode, logs, and then restores it in a
 * finally block, so later tests still log verbosely. The third parses a small settings XML.
 */
using System;
using System.IO;
using Garvanex.Crm;
using Garvanex.Crm.Configuration;
using Garvanex.Logging;
using Xunit;

namespace Garvanex.Tests.Crm
{
    public class CrmSettingsTests
    {
        [Fact]
        public void GetInstanceReadsTheWebServicesWithTheDecryptedPassword()
        {
            AppSettings settings = AppSettings.GetInstance();

            // Assert.Same checks that GetInstance returns one shared object, so the mode change in
            // the next test reaches every caller.
            Assert.Same(settings, AppSettings.GetInstance());
            Assert.Equal("http://127.0.0.1:18555/mscrmservices/2007/MetadataService.asmx", settings.Crm.MetaServiceUri.AbsoluteUri);
            Assert.Equal("Contoso", settings.Crm.DefaultOrganizationName);
            Assert.Equal(TimeSpan.FromMinutes(2), settings.Crm.WebServiceTimeout);
            Assert.Equal(@"CORP\crmadmin", settings.Crm.Credentials.UserName.UserName);
            // The password is checked as plain text, so loading the settings must have decrypted
            // it.
            Assert.Equal("Pa55word!", settings.Crm.Credentials.UserName.Password);
            Assert.Equal("CORP", settings.Crm.NetworkCredentials.Domain);
            Assert.Equal("GarvanexTests", settings.Context.Application.Name);
        }

        [Fact]
        public void CommonWritesTracesOnlyInVerboseModeAndExceptionsAlways()
        {
            AppSettings settings = AppSettings.GetInstance();
            string verbose = Guid.NewGuid().ToString(), quiet = Guid.NewGuid().ToString(), failure = Guid.NewGuid().ToString();

            // This is logged while the mode is still Verbose, and the trace file is expected to
            // contain the calling test method's name as well as the formatted message.
            Garvanex.Crm.Common.LogTrace("step {0}", verbose);
            settings.LoggingMode = Mode.ExceptionOnly;
            try
            {
                Garvanex.Crm.Common.LogTrace(quiet);
                Garvanex.Crm.Common.LogException(new InvalidOperationException(failure));
            }
            finally
            {
                // Restoring Verbose in finally keeps the shared singleton in its usual mode even
                // if one of the log calls throws.
                settings.LoggingMode = Mode.Verbose;
            }

            string trace = File.ReadAllText("/tmp/garvanex-tests/GarvanexTests_trace.log");
            Assert.Contains("CrmSettingsTests.CommonWritesTracesOnlyInVerboseModeAndExceptionsAlways", trace);
            Assert.Contains("step " + verbose, trace);
            Assert.DoesNotContain(quiet, trace);
            Assert.Contains("EXECPTION: " + failure, File.ReadAllText("/tmp/garvanex-tests/GarvanexTests_exceptions.log"));
        }

        [Fact]
        public void PluginSettingIsReadFromItsConfigurationXml()
        {
            Plugin plugin = new Plugin("<settings><setting name='url'><value>http://erp/api</value></setting></settings>");

            Assert.Equal("http://erp/api", plugin.GetSetting("url"));
            // An unknown setting name, and a plugin built from null XML, both give an empty string
            // rather than null.
            Assert.Equal(string.Empty, plugin.GetSetting("missing"));
            Assert.Equal(string.Empty, new Plugin(null).GetSetting("url"));
        }
    }
}
