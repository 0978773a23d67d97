/*
 * These xUnit tests run the installer end to end against the stub WMI. The constructor creates a
 * unique temporary directory and points STUB_PC at it. Each test writes the stub files it needs
 * and then calls Start with one answer for every dialog and optional command-line switches. Each
 * test then checks the exit code, the dialog captions in order, the newest log file and the
 * resulting driver store lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FtdiDriverSetup.Tests
{
    // 每个测试在一台新的替身电脑（STUB_PC 目录）上经 Program.Main 跑一遍安装，
    // 计时器依次回答弹出的对话框并记下标题。STUB_PC 是整个进程共用的，所以全部测试都在这一个类里。
    public class InstallerTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own directory
        /// and an empty captions list.
        /// </summary>
        private readonly string pc;
        private readonly List<string> captions = new List<string>();

        public InstallerTests()
        {
            // The "N" format gives 32 hex digits without hyphens, which keeps the directory name
            // path-safe and unique.
            pc = Path.Combine(Path.GetTempPath(), "stub-pc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pc);
            // The stub reads this variable inside every Get call, so it must stay unchanged until
            // Start returns.
            Environment.SetEnvironmentVariable("STUB_PC", pc);
        }

        [Fact]
        public void NewDriverWorksOnWindows10()
        {
            // An empty file is enough, because the stub only checks that "plugged" exists. With no
            // failing-drivers file, the new version reports no error.
            PcFile("plugged", "");

            Assert.Equal(0, Start(DialogResult.OK));
            Assert.Equal(new[] { "烧写器 USB 驱动安装", "安装成功" }, captions);
            Assert.Contains("结果: success=True, usedLegacy=False", LastLog());
            Assert.Equal(new[] { "oem1.inf ftdibus.inf FTDI 2.12.36.20", "oem2.inf ftdiport.inf FTDI 2.12.36.20" }, Store());
        }

        [Fact]
        public void YellowBangFallsBackToCompatibleDriver()
        {
            PcFile("plugged", "");
            PcFile("failing-drivers", "2.12.36.20\n");
            // The unrelated package holds oem1, so the expected FTDI entries become oem2 and oem3.
            PcFile("drivers", "oem1.inf rtkvhd64.inf Realtek 6.0.9239.1\n");

            Assert.Equal(0, Start(DialogResult.OK));
            Assert.Equal(new[] { "烧写器 USB 驱动安装", "自动切换兼容驱动", "请重新插拔烧写器", "安装成功" }, captions);
            Assert.Contains("结果: success=True, usedLegacy=True", LastLog());
            Assert.Equal(new[]
            {
                "oem1.inf rtkvhd64.inf Realtek 6.0.9239.1",
                "oem2.inf ftdibus.inf FTDI 2.08.14",
                "oem3.inf ftdiport.inf FTDI 2.08.14"
            }, Store());
        }

        [Fact]
        public void NoProgrammerAndCompatibleDriverDeclinedNeedsManualCheck()
        {
            // With no "plugged" file, the stub lists only the root hub. Answering No to every
            // dialog gives exit code 1.
            Assert.Equal(1, Start(DialogResult.No));
            Assert.Equal(new[] { "烧写器 USB 驱动安装", "请重新插拔烧写器", "烧写器 USB 驱动安装", "需要人工检查" }, captions);
            Assert.Contains("结果: success=False, usedLegacy=False", LastLog());
            Assert.Equal(new[] { "oem1.inf ftdibus.inf FTDI 2.12.36.20", "oem2.inf ftdiport.inf FTDI 2.12.36.20" }, Store());
        }

        [Fact]
        public void ForceLegacySwitchSkipsNewDriver()
        {
            PcFile("plugged", "");

            Assert.Equal(0, Start(DialogResult.OK, "/force-legacy"));
            Assert.Equal(new[] { "强制兼容驱动模式", "请重新插拔烧写器", "安装成功" }, captions);
            Assert.Contains("结果: success=True, usedLegacy=True", LastLog());
            Assert.Equal(new[] { "oem1.inf ftdibus.inf FTDI 2.08.14", "oem2.inf ftdiport.inf FTDI 2.08.14" }, Store());
        }

        [Fact]
        public void CompatibleDriverFailingTooAndRetryDeclinedNeedsManualCheck()
        {
            PcFile("plugged", "");
            // Both versions fail here, so the device still reports error 10 after the fallback.
            PcFile("failing-drivers", "2.12.36.20\n2.08.14\n");

            Assert.Equal(1, Start(DialogResult.No));
            Assert.Equal(new[] { "烧写器 USB 驱动安装", "自动切换兼容驱动", "请重新插拔烧写器", "烧写器 USB 驱动安装", "需要人工检查" }, captions);
            Assert.Contains("结果: success=False, usedLegacy=True", LastLog());
        }

        private void PcFile(string name, string text)
        {
            File.WriteAllText(Path.Combine(pc, name), text);
        }

        private string[] Store()
        {
            // The stub driver store lines are in the form "oemN.inf original-name provider
            // version". This throws if no drivers file was written.
            return File.ReadAllLines(Path.Combine(pc, "drivers"));
        }

        private static string LastLog()
        {
            // The full paths are sorted ordinally and the last one is read. An empty folder makes
            // the index -1 and throws.
            var logs = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"));
            Array.Sort(logs);
            return File.ReadAllText(logs[logs.Length - 1]);
        }

        // 在 STA 线程上运行 Program.Main；同一线程上的计时器用 answer 回答每个对话框
        private int Start(DialogResult answer, params string[] args)
        {
            // This stays -1 if Main throws before returning.
            int exitCode = -1;
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // Holds the form answered last, so a dialog that is still closing is not
                    // answered or recorded twice. A later dialog with the same caption is a new
                    // form and is counted again.
                    Form answered = null;
                    // A Windows Forms timer ticks through this thread's message loop, which keeps
                    // running inside a modal dialog, so ticks arrive while Main is blocked.
                    using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
                    {
                        timer.Tick += (s, e) =>
                        {
                            foreach (Form form in Application.OpenForms)
                            {
                                if (form != answered)
                                {
                                    answered = form;
                                    captions.Add(form.Text);
                                    // Setting DialogResult on a modal form closes it and returns
                                    // this value to the code that showed it.
                                    form.DialogResult = answer;
                                    break;
                                }
                            }
                        };
                        timer.Start();
                        var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                        // Invoke wraps any exception from Main in TargetInvocationException. That
                        // exception is caught below and rethrown on the test thread after Join.
                        exitCode = (int)main.Invoke(null, new object[] { args });
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            // Windows Forms needs a single-threaded apartment, and this must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) throw error;
            return exitCode;
        }
    }
}
