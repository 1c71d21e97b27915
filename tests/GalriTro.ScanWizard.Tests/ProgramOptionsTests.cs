/*
 * Table-driven checks of how ProgramOptions reads a command line: the UI mode, scan type, targets,
 * stop permission, registration timeout and launch reason each argument set yields. Unrecognised
 * option values fall back to defaults instead of failing, so most theories include one unknown
 * value.
 */
using System;
using GalriTro.Api;
using Xunit;

namespace GalriTro.ScanWizard.Tests
{
    public class ProgramOptionsTests
    {
        /// <summary>
        /// With both options given, /ScanMode=dart beats /AppExclusions. The value matches "DART"
        /// regardless of case, and an unknown mode falls back to the wizard.
        /// </summary>
        [Theory]
        [InlineData(new string[0], ProgramOptions.ScanMode.ScanWizard)]
        [InlineData(new[] { "/ScanMode=DART" }, ProgramOptions.ScanMode.DART)]
        [InlineData(new[] { "/AppExclusions", "list.json" }, ProgramOptions.ScanMode.ExcludeApps)]
        [InlineData(new[] { "/AppExclusions", "/ScanMode=dart" }, ProgramOptions.ScanMode.DART)]
        [InlineData(new[] { "/ScanMode=other" }, ProgramOptions.ScanMode.ScanWizard)]
        public void ModeFollowsItsOptionsAndDartWins(string[] args, ProgramOptions.ScanMode mode)
        {
            Assert.Equal(mode, new ProgramOptions(args).UIMode);
        }

        /// <summary>
        /// "FULL" in capitals still maps to full, "folder" maps to specific_folders, and any other
        /// value maps to smart.
        /// </summary>
        [Theory]
        [InlineData("/ScanType=FULL", ScanApiScanType.full)]
        [InlineData("/ScanType=folder", ScanApiScanType.specific_folders)]
        [InlineData("/ScanType=other", ScanApiScanType.smart)]
        public void ScanTypeFollowsItsOption(string arg, ScanApiScanType type)
        {
            Assert.Equal(type, new ProgramOptions(new[] { arg }).ScanningType);
        }

        [Fact]
        public void ArgumentsThatAreNoOptionsAreTargets()
        {
            // Arguments that are not options become targets in their given order.
            // /StopIsNotAllowed is consumed as a flag and clears StopIsAllowed.
            var options = new ProgramOptions(new[] { "/ScanType=folder", @"C:\one", "/StopIsNotAllowed", @"D:\two" });

            Assert.Equal(new[] { @"C:\one", @"D:\two" }, options.Targets);
            Assert.False(options.StopIsAllowed);
            // Without that flag, stopping is allowed.
            Assert.True(new ProgramOptions(new[] { @"C:\one" }).StopIsAllowed);
        }

        /// <summary>
        /// Only a positive whole number of minutes is used. Zero, non-numeric text or no --timeout
        /// at all each give five minutes.
        /// </summary>
        [Theory]
        [InlineData("--timeout=3", 3)]
        [InlineData("--timeout=0", 5)]
        [InlineData("--timeout=soon", 5)]
        [InlineData("--install", 5)]
        public void TimeoutIsWholeMinutesElseFive(string arg, int minutes)
        {
            Assert.Equal(TimeSpan.FromMinutes(minutes), new ProgramOptions(new[] { arg }).RegistrationTimeout);
        }

        /// <summary>
        /// "--disable --install" yields InstallContextMenu, so the reason follows a fixed priority
        /// rather than argument order. "--UNINSTALL" shows that flags match regardless of case.
        /// </summary>
        [Theory]
        [InlineData(new string[0], LaunchReason.Scan)]
        [InlineData(new[] { "--disable", "--install" }, LaunchReason.InstallContextMenu)]
        [InlineData(new[] { "--UNINSTALL" }, LaunchReason.UninstallContextMenu)]
        [InlineData(new[] { "--enable" }, LaunchReason.EnableModernContextMenu)]
        [InlineData(new[] { "--enable-classic" }, LaunchReason.EnableClassicContextMenu)]
        [InlineData(new[] { "--disable" }, LaunchReason.DisableContextMenu)]
        public void LaunchReasonTakesTheFirstFlagInItsOrder(string[] args, LaunchReason reason)
        {
            Assert.Equal(reason, new ProgramOptions(args).LaunchReason);
        }
    }
}
