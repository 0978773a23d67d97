/*
 * Installs an FTDI USB-serial driver in one pass and then checks through WMI whether the matching
 * devices report no Configuration Manager error. Main reads a force-legacy switch and hands
 * control to Installer.Run. Run finds the bundle folder, opens a timestamped log and drives a
 * cycle of install, rescan, restart and re-check, with modal prompts in between. On Windows 10 or
 * later it tries the bundled setup executable first and falls back to removing the FTDI driver
 * packages and adding the legacy INF pair when a device still reports an error. Older systems, or
 * the switch, go straight to the legacy path. The process exit code is 0 only when the final
 * device check passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace FtdiDriverSetup
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for its dialogs, and MessageBox is the
        /// only UI used here.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                bool forceLegacy = false;
                if (args != null)
                {
                    foreach (var a in args)
                    {
                        // A null element becomes empty, and any run of leading slashes or dashes
                        // is stripped. So " /force-legacy ", "--ForceLegacy" and "-forcelegacy"
                        // all match below, while an empty or unknown argument is ignored.
                        var arg = (a ?? "").Trim().TrimStart('/', '-');
                        if (string.Equals(arg, "force-legacy", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(arg, "forcelegacy", StringComparison.OrdinalIgnoreCase))
                        {
                            forceLegacy = true;
                            // One match is enough, so the rest of the arguments are not examined.
                            break;
                        }
                    }
                }
                var installer = new Installer();
                return installer.Run(forceLegacy);
            }
            catch (Exception ex)
            {
                // Reached for anything that escapes Run, for example a failure to create the logs
                // folder. The exit code is then 1, the same as a failed installation.
                MessageBox.Show("程序异常：\n" + ex.Message, "烧写器 USB 驱动安装",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    /// <summary>
    /// One row of Win32_PnPEntity kept by GetFtdiDevices. It is a snapshot, so a new query is
    /// needed after every install or replug to see the current state.
    /// </summary>
    internal sealed class FtdiDevice
    {
        public string Name;
        public string InstanceId;
        /// <summary>
        /// ConfigManagerErrorCode as read from WMI. It stays 0 when the value cannot be converted,
        /// so an unreadable code counts as Ok.
        /// </summary>
        public int ErrorCode;
        public bool Ok { get { return ErrorCode == 0; } }
    }

    internal sealed class Installer
    {
        /// <summary>
        /// Holds every logged line so that FlushLog can rewrite the whole file at the end, even if
        /// some per-line appends failed.
        /// </summary>
        private StringBuilder logBuf = new StringBuilder();
        private string rootDir;
        private string logDir;
        private string logFile;
        private string cdmExe;
        private string legacyDir;

        public int Run(bool forceLegacy = false)
        {
            // BaseDirectory normally ends in a separator. Without the trim, Directory.GetParent
            // would return the same folder instead of its parent.
            rootDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

            // 便携目录（从 FtdiDriverSetup 目录运行）
            var sib = Path.Combine(rootDir, "CDM2123620_Setup", "CDM2123620_Setup.exe");
            // Supports two layouts. In the first, the exe sits beside CDM2123620_Setup. In the
            // second, it sits one level down: running from root\FtdiDriverSetup with the bundle at
            // root\CDM2123620_Setup moves rootDir to root. If neither folder has the bundle,
            // rootDir stays put and the install steps later log the missing paths.
            if (!File.Exists(sib))
            {
                // GetParent returns null at a drive root, in which case the same folder is checked
                // again.
                var parent = Directory.GetParent(rootDir) != null ? Directory.GetParent(rootDir).FullName : rootDir;
                if (File.Exists(Path.Combine(parent, "CDM2123620_Setup", "CDM2123620_Setup.exe")))
                {
                    rootDir = parent;
                }
            }

            logDir = Path.Combine(rootDir, "logs");
            // An existing folder is left as it is. An exception here (for example, no write
            // access) leaves Run and is caught in Main.
            Directory.CreateDirectory(logDir);
            logFile = Path.Combine(logDir,
                "FTDI_Install_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");

            // Both paths are built from the final rootDir, so they follow the parent fallback
            // above.
            cdmExe = Path.Combine(rootDir, "CDM2123620_Setup", "CDM2123620_Setup.exe");
            legacyDir = Path.Combine(rootDir, "USB_Driver", "DrvWin2KXP_Win7");

            Log("======== FTDI 驱动一键安装开始 ========", "INFO");
            Log("目录: " + rootDir, "INFO");

            var ver = Environment.OSVersion.Version;
            string osCaption = "Windows";
            try
            {
                // The caption is used only in the log line, so any WMI failure silently keeps
                // "Windows".
                using (var s = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                using (var c = s.Get())
                {
                    foreach (ManagementObject o in c)
                    {
                        osCaption = Convert.ToString(o["Caption"]);
                        break;
                    }
                }
            }
            catch { }

            // Windows 11 also reports major version 10, so this single test covers both systems.
            bool isWin10Plus = ver.Major >= 10;
            Log(string.Format("系统: {0} (Build {1})", osCaption, ver.Build), "INFO");

            if (forceLegacy)
            {
                Log("命令行参数: force-legacy （强制安装兼容驱动）", "INFO");
                MessageBox.Show(
                    "已启用强制参数 force-legacy。\n\n将跳过新版 CDM 驱动，直接安装兼容驱动（DrvWin2KXP_Win7）。\n\n请先将烧写器插入电脑 USB 口，然后点击“确定”开始。",
                    "强制兼容驱动模式", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                MessageBox.Show(
                "本工具将自动为烧写器安装 USB 转串口（FTDI）驱动。\n\n" +
                "处理策略：\n" +
                "• Windows 10 / 11：先装新版驱动；若出现黄叹号，自动改用兼容驱动\n" +
                "• Windows 7 / 8：直接安装兼容驱动\n\n" +
                "请先将烧写器插入电脑 USB 口，然后点击“确定”开始。",
                "烧写器 USB 驱动安装",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            }

            // 先看有没有设备
            var before = GetFtdiDevices();
            // This first snapshot is only logged. No branch below depends on it.
            ShowDeviceSummary(before);

            bool success = false;
            bool usedLegacy = false;

            try
            {
                // Legacy path: old packages are removed first, then the INF pair is added, and the
                // device is judged only after the user replugs it.
                if (forceLegacy || !isWin10Plus)
                {
                    // Win7/8 或 force-legacy：直接兼容驱动
                    Log(forceLegacy ? "force-legacy：强制安装兼容驱动" : "检测到 Win7/8，直接安装兼容驱动", "INFO");
                    RemoveFtdiDriverPackages();
                    InstallLegacyInf();
                    usedLegacy = true;
                    WaitUserReplug();
                    var after = GetFtdiDevices();
                    ShowDeviceSummary(after);
                    // Success requires at least one target device, and every target device must
                    // report code 0.
                    success = AllOk(after);
                }
                else
                {
                    // Win10/11：先试 CDM
                    Log("检测到 Win10/11，优先安装 CDM2123620", "INFO");
                    // The order is install, then rescan, then restart whatever is enumerated now,
                    // then a further pause so that the drivers can bind before the next query.
                    InstallCdmSetup();
                    DeviceRescan();
                    RestartFtdiDevices(GetFtdiDevices());
                    Thread.Sleep(2000);

                    var mid = GetFtdiDevices();
                    ShowDeviceSummary(mid);

                    // An empty list gets exactly one replug-and-retry before the three-way
                    // decision below.
                    if (mid.Count == 0)
                    {
                        // 没检测到设备：提示用户插拔一次再测
                        Log("未检测到设备，请用户插拔后再测", "WARN");
                        WaitUserReplug();
                        mid = GetFtdiDevices();
                        ShowDeviceSummary(mid);
                    }

                    // AllOk looks only at target devices, while HasError looks at every matched
                    // device. A list with no target device but one FTDI-named device reporting an
                    // error therefore goes to the fallback branch.
                    if (AllOk(mid))
                    {
                        Log("新版驱动工作正常", "OK");
                        success = true;
                    }
                    else if (HasError(mid))
                    {
                        Log("新版驱动未能正常工作，开始自动回退到兼容驱动...", "WARN");
                        MessageBox.Show(
                            "检测到设备仍异常（黄叹号或无法启动）。\n\n" +
                            "将自动：\n" +
                            "1. 卸载当前 FTDI 驱动\n" +
                            "2. 安装兼容驱动（原 Win7 驱动包）\n\n" +
                            "请点击“确定”继续。",
                            "自动切换兼容驱动",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);

                        RemoveFtdiDriverPackages();
                        InstallLegacyInf();
                        usedLegacy = true;
                        WaitUserReplug();

                        // The restart uses the devices enumerated after the replug, not the
                        // earlier mid list.
                        RestartFtdiDevices(GetFtdiDevices());
                        var afterLegacy = GetFtdiDevices();
                        ShowDeviceSummary(afterLegacy);
                        success = AllOk(afterLegacy);

                        // Offers a single optional extra replug. Its result is final.
                        if (!success)
                        {
                            var r2 = MessageBox.Show(
                                "仍未检测到正常设备。\n是否再插拔一次烧写器后重试检测？",
                                "烧写器 USB 驱动安装",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question);
                            if (r2 == DialogResult.Yes)
                            {
                                WaitUserReplug();
                                var again = GetFtdiDevices();
                                ShowDeviceSummary(again);
                                success = AllOk(again);
                            }
                        }
                    }
                    else
                    {
                        // Reached when the list is empty, or holds only devices that are not
                        // targets and all report code 0.
                        Log("驱动已安装，但未枚举到 FTDI 设备", "WARN");
                        var r = MessageBox.Show(
                            "没有检测到烧写器设备。\n\n" +
                            "若确认已插上仍无反应，可尝试改装兼容驱动。\n\n" +
                            "是否现在安装兼容驱动？",
                            "烧写器 USB 驱动安装",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);
                        if (r == DialogResult.Yes)
                        {
                            RemoveFtdiDriverPackages();
                            InstallLegacyInf();
                            usedLegacy = true;
                            WaitUserReplug();
                            var legacyDevices = GetFtdiDevices();
                            ShowDeviceSummary(legacyDevices);
                            success = AllOk(legacyDevices);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any install step (for example, a setup process that cannot be
                // started) end the attempt here. success keeps its last value, which is false
                // unless a check already passed.
                Log("执行异常: " + ex.Message, "ERROR");
            }

            Log("======== 结束 ========", "INFO");
            Log(string.Format("结果: success={0}, usedLegacy={1}", success, usedLegacy), "INFO");
            Log("日志文件: " + logFile, "INFO");
            // Runs after the closing lines are logged, so the rewritten file includes the result
            // and the log path.
            FlushLog();

            if (success)
            {
                // The reported driver follows usedLegacy, which is set as soon as a legacy install
                // is attempted, not when it succeeds.
                string drvLabel = usedLegacy ? "兼容驱动（Win7 包 2.08.14）" : "新版 CDM2123620";
                MessageBox.Show(
                    "安装成功！\n\n当前使用：" + drvLabel +
                    "\n\n请在“设备管理器”中确认：\n" +
                    "• 通用串行总线控制器 → USB Serial Converter（无黄叹号）\n" +
                    "• 端口 (COM 和 LPT) → USB Serial Port (COMx)\n\n" +
                    "日志：" + logFile,
                    "安装成功",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return 0;
            }
            else
            {
                MessageBox.Show(
                    "自动处理未能确认设备已正常。\n\n" +
                    "请检查：\n" +
                    "1. 烧写器 USB 线是否插好（可换口再试）\n" +
                    "2. 设备管理器中是否仍有黄叹号\n" +
                    "3. 将日志发给技术支持：\n" + logFile +
                    "\n\n也可手动运行：\n" +
                    "• 新驱动：CDM2123620_Setup\\CDM2123620_Setup.exe\n" +
                    "• 兼容驱动：按 USB_Driver 目录中的说明安装",
                    "需要人工检查",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return 1;
            }
        }

        // ---------------------------------------------------------------
        // 日志
        // ---------------------------------------------------------------
        private void Log(string msg, string level = "INFO")
        {
            // Produces lines such as "[14:05:09] [WARN] message". The level is free text, and
            // callers pass INFO, OK, WARN or ERROR.
            string line = string.Format("[{0}] [{1}] {2}",
                DateTime.Now.ToString("HH:mm:ss"), level, msg);
            logBuf.AppendLine(line);
            // Appending each line at once keeps a partial log on disk if the process ends early. A
            // failed append is ignored because the buffer still holds the line.
            try { File.AppendAllText(logFile, line + Environment.NewLine, Encoding.UTF8); }
            catch { }
            Console.WriteLine(line);
        }

        private void FlushLog()
        {
            // Replaces the file with the full buffer. When every append succeeded, the content
            // ends up the same as what was appended.
            try { File.WriteAllText(logFile, logBuf.ToString(), Encoding.UTF8); }
            catch { }
        }

        // ---------------------------------------------------------------
        // 设备查询（Win32_PnPEntity）
        // ---------------------------------------------------------------
        private List<FtdiDevice> GetFtdiDevices()
        {
            var list = new List<FtdiDevice>();
            try
            {
                using (var s = new ManagementObjectSearcher(
                    "SELECT Name, PNPDeviceID, ConfigManagerErrorCode, Status FROM Win32_PnPEntity"))
                using (var c = s.Get())
                {
                    foreach (ManagementObject o in c)
                    {
                        // Name and InstanceId are never null afterwards, which the IndexOf calls
                        // in AllOk and RemoveFtdiDriverPackages rely on.
                        var name = Convert.ToString(o["Name"]) ?? "";
                        var pnp = Convert.ToString(o["PNPDeviceID"]) ?? "";
                        if (pnp.IndexOf("VID_0403", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("USB Serial Converter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("USB Serial Port", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("FTDI", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var err = 0;
                            // A missing or unconvertible error code leaves 0.
                            try { err = Convert.ToInt32(o["ConfigManagerErrorCode"]); } catch { }
                            list.Add(new FtdiDevice { Name = name, InstanceId = pnp, ErrorCode = err });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("枚举设备失败: " + ex.Message, "WARN");
            }
            return list;
        }

        /// <summary>
        /// Only logs. Each device is logged at level OK or WARN, for example "  - USB Serial Port
        /// (COM3)  [异常(Error=10)]" when its code is 10.
        /// </summary>
        private void ShowDeviceSummary(List<FtdiDevice> devices)
        {
            if (devices == null || devices.Count == 0)
            {
                Log("未检测到 FTDI / USB Serial 设备（可能未插上烧写器）", "WARN");
                return;
            }
            Log("检测到 " + devices.Count + " 个相关设备:", "INFO");
            foreach (var d in devices)
            {
                string st = d.Ok ? "正常" : ("异常(Error=" + d.ErrorCode + ")");
                Log("  - " + d.Name + "  [" + st + "]", d.Ok ? "OK" : "WARN");
            }
        }

        /// <summary>
        /// A device is a target when its name contains USB Serial Converter or USB Serial Port, or
        /// its ID contains VID_0403. The method returns false on an empty list or at the first
        /// target with a non-zero code. For example, converter at 0 and port at 10 gives false. A
        /// list holding only a device named "FTDI x" without that ID also gives false, because
        /// found stays false.
        /// </summary>
        private bool AllOk(List<FtdiDevice> devices)
        {
            if (devices == null || devices.Count == 0) return false;
            bool found = false;
            foreach (var d in devices)
            {
                bool isTarget =
                    d.Name.IndexOf("USB Serial Converter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    d.Name.IndexOf("USB Serial Port", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    d.InstanceId.IndexOf("VID_0403", StringComparison.OrdinalIgnoreCase) >= 0;
                if (isTarget)
                {
                    found = true;
                    if (!d.Ok) return false;
                }
            }
            return found;
        }

        /// <summary>
        /// Returns true if any listed device, target or not, has a non-zero code. A null or empty
        /// list gives false.
        /// </summary>
        private bool HasError(List<FtdiDevice> devices)
        {
            if (devices == null) return false;
            foreach (var d in devices)
            {
                if (!d.Ok) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        // 运行命令
        // ---------------------------------------------------------------
        private string RunCapture(string file, string args)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = file,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    string e = p.StandardError.ReadToEnd();
                    // The two ReadToEnd calls block until the process closes its streams, so this
                    // wait mostly covers a process that has already exited. It is capped at 120
                    // seconds.
                    p.WaitForExit(120000);
                    return o + e;
                }
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Runs a child process without capturing its output and waits up to 300 seconds. A start
        /// failure, or reading ExitCode while the process is still running, throws back to the
        /// catch in Run.
        /// </summary>
        private void RunWait(string file, string args, bool hidden)
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = hidden
            };
            using (var p = Process.Start(psi))
            {
                p.WaitForExit(300000);
                Log(Path.GetFileName(file) + " 退出码: " + p.ExitCode, "INFO");
            }
        }

        // ---------------------------------------------------------------
        // 设备重扫、重启（win10/11 常用）
        // ---------------------------------------------------------------
        private void DeviceRescan()
        {
            // The pnputil output is discarded. The fixed two-second pause gives the rescan time to
            // take effect before the next WMI query.
            Log("正在重新扫描即插即用设备...", "INFO");
            var pnp = Path.Combine(Environment.SystemDirectory, "pnputil.exe");
            RunCapture(pnp, "/scan-devices");
            Thread.Sleep(2000);
        }

        private void RestartFtdiDevices(List<FtdiDevice> devices)
        {
            // Each device with a non-empty ID is restarted in turn, and its ID is quoted because
            // instance IDs contain backslashes and ampersands. A single pause follows all the
            // restarts.
            if (devices == null) return;
            var pnp = Path.Combine(Environment.SystemDirectory, "pnputil.exe");
            foreach (var d in devices)
            {
                if (!string.IsNullOrEmpty(d.InstanceId))
                {
                    Log("尝试重启设备: " + d.Name, "INFO");
                    RunCapture(pnp, "/restart-device \"" + d.InstanceId + "\"");
                }
            }
            Thread.Sleep(2000);
        }

        // ---------------------------------------------------------------
        // 卸载 FTDI 驱动包（新版 + 旧版通用）
        // 适用于 pnputil enum-drivers /enum-drivers（Win10+）
        //        旧系统 -e 输出解析
        // ---------------------------------------------------------------
        private void RemoveFtdiDriverPackages()
        {
            // Lists the driver store and deletes each FTDI package. It then removes the remaining
            // device instances so that the next install starts from an empty state.
            Log("正在卸载已安装的 FTDI 驱动包...", "INFO");
            var pnp = Path.Combine(Environment.SystemDirectory, "pnputil.exe");

            // 新版 pnputil 枚举驱动：/enum-drivers
            string outText = RunCapture(pnp, "/enum-drivers");
            if (string.IsNullOrWhiteSpace(outText))
            {
                // The older -e listing is tried only when the first call produced no text at all.
                // A start failure returns the exception message, which is not blank.
                outText = RunCapture(pnp, "-e");
            }

            // 按 Published Name 分段解析，匹配 FTDI / ftdibus / ftdiport
            var blocks = Regex.Split(outText, "(?=Published Name\\s*:)");
            int removed = 0;
            foreach (var block in blocks)
            {
                if (block.IndexOf("Published Name", StringComparison.OrdinalIgnoreCase) < 0) continue;

                // A block counts as FTDI when its provider is FTDI or it mentions ftdibus.inf or
                // ftdiport.inf. For example, a block "Published Name: oem12.inf / Original Name:
                // ftdibus.inf" matches, and oem12.inf is captured next.
                bool isFtdi =
                    Regex.IsMatch(block, "Provider Name\\s*:\\s*FTDI", RegexOptions.IgnoreCase) ||
                    Regex.IsMatch(block, "Original Name\\s*:\\s*ftdi(bus|port)\\.inf", RegexOptions.IgnoreCase) ||
                    Regex.IsMatch(block, "ftdibus\\.inf|ftdiport\\.inf", RegexOptions.IgnoreCase);

                if (!isFtdi) continue;

                var m = Regex.Match(block,
                    "Published Name\\s*:\\s*(oem\\d+\\.inf)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    string oem = m.Groups[1].Value;
                    Log("删除驱动包: " + oem, "INFO");
                    // Both command syntaxes are issued for each package. Their output is not
                    // checked, so removed counts packages attempted, not packages confirmed
                    // deleted.
                    RunCapture(pnp, "/delete-driver " + oem + " /uninstall /force");
                    RunCapture(pnp, "-f -d " + oem);
                    removed++;
                }
            }

            Log("已处理 FTDI 驱动包数量: " + removed, "INFO");

            // 再尝试移除残留设备实例
            var devices = GetFtdiDevices();
            // The device list is fetched fresh after the deletions. Matching on VID_0403 or
            // FTDIBUS in the instance ID selects entries from both the bus and the port side.
            foreach (var d in devices)
            {
                if (d.InstanceId.IndexOf("VID_0403", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    d.InstanceId.IndexOf("FTDIBUS", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Log("移除设备实例: " + d.InstanceId, "INFO");
                    RunCapture(pnp, "/remove-device \"" + d.InstanceId + "\"");
                }
            }
            Thread.Sleep(1000);
        }

        // ---------------------------------------------------------------
        // 安装逻辑
        // ---------------------------------------------------------------
        private void InstallCdmSetup()
        {
            // A missing setup only logs an error. Run carries on, and the later device checks
            // decide the outcome.
            if (!File.Exists(cdmExe))
            {
                Log("找不到 CDM 安装程序: " + cdmExe, "ERROR");
                return;
            }
            Log("开始安装 CDM2123620（新版官方驱动）...", "INFO");
            // The /S switch and hidden window run the setup without user interaction. Its exit
            // code is only logged.
            RunWait(cdmExe, "/S", true);
            Thread.Sleep(3000);
        }

        private void InstallLegacyInf()
        {
            string busInf = Path.Combine(legacyDir, "ftdibus.inf");
            string portInf = Path.Combine(legacyDir, "ftdiport.inf");
            // Only the bus INF is checked for existence. The port INF path is passed to pnputil
            // regardless.
            if (!File.Exists(busInf))
            {
                Log("找不到旧版驱动目录: " + legacyDir, "ERROR");
                return;
            }
            Log("开始安装兼容驱动 DrvWin2KXP_Win7 (2.08.14)...", "INFO");
            var pnp = Path.Combine(Environment.SystemDirectory, "pnputil.exe");

            // 先 /add-driver /install，失败时再用旧写法 -i -a 兜底（Win7/8 常用）
            var out1 = RunCapture(pnp, "/add-driver \"" + busInf + "\" /install");
            // pnputil output is flattened to one line so that each attempt takes a single log
            // entry.
            Log("  " + out1.Replace("\r", " ").Replace("\n", " ").Trim(), "INFO");
            if (string.IsNullOrWhiteSpace(out1) || out1.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var out1b = RunCapture(pnp, "-i -a \"" + busInf + "\"");
                Log("  " + out1b.Replace("\r", " ").Replace("\n", " ").Trim(), "INFO");
            }

            var out2 = RunCapture(pnp, "/add-driver \"" + portInf + "\" /install");
            Log("  " + out2.Replace("\r", " ").Replace("\n", " ").Trim(), "INFO");
            if (string.IsNullOrWhiteSpace(out2) || out2.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var out2b = RunCapture(pnp, "-i -a \"" + portInf + "\"");
                Log("  " + out2b.Replace("\r", " ").Replace("\n", " ").Trim(), "INFO");
            }
            // Fixed pause before the caller prompts for a replug.
            Thread.Sleep(3000);
        }

        private void WaitUserReplug()
        {
            // The modal prompt blocks the whole run until the user confirms the replug.
            MessageBox.Show(
                "请按下列步骤操作：\n\n" +
                "1. 拔掉烧写器 USB 线\n" +
                "2. 等待 3 秒\n" +
                "3. 重新插上烧写器\n" +
                "4. 点击“确定”继续\n\n" +
                "若烧写器已插上，也可先拔再插一次，以提高识别成功率。",
                "请重新插拔烧写器",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            // The two-second wait plus the rescan's own two seconds give Windows about four
            // seconds to enumerate the device before the caller queries WMI.
            Thread.Sleep(2000);
            DeviceRescan();
        }
    }
}
