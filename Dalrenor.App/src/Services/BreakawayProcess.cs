using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Dalrenor.App.Services;

/// <summary>
/// A child process started outside this app's Job object (CREATE_BREAKAWAY_FROM_JOB), so it keeps
/// running when the app exits and its Job is torn down. Its output and error streams are
/// redirected; it gets this process's environment plus the given variables, and no window.
/// </summary>
public sealed class BreakawayProcess : IDisposable
{
    private const uint CreateBreakawayFromJob = 0x01000000;
    private const uint CreateNoWindow = 0x08000000;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const int StartfUseStdHandles = 0x00000100;
    private const uint HandleFlagInherit = 0x00000001;

    private readonly SafeProcessHandle _process;

    private BreakawayProcess(SafeProcessHandle process, StreamReader output, StreamReader error)
    {
        _process = process;
        StandardOutput = output;
        StandardError = error;
    }

    public StreamReader StandardOutput { get; }
    public StreamReader StandardError { get; }

    public static BreakawayProcess Start(string fileName, string arguments, string workingDirectory,
        IReadOnlyDictionary<string, string> environment)
    {
        var security = new SecurityAttributes { Length = Marshal.SizeOf<SecurityAttributes>(), InheritHandle = true };
        if (!CreatePipe(out var outRead, out var outWrite, ref security, 0)
            || !CreatePipe(out var errRead, out var errWrite, ref security, 0))
        {
            throw new Win32Exception();
        }
        // Only the child's ends are inherited.
        SetHandleInformation(outRead, HandleFlagInherit, 0);
        SetHandleInformation(errRead, HandleFlagInherit, 0);

        var startup = new StartupInfo
        {
            Size = Marshal.SizeOf<StartupInfo>(),
            Flags = StartfUseStdHandles,
            StdOutput = outWrite.DangerousGetHandle(),
            StdError = errWrite.DangerousGetHandle(),
        };
        var variables = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "", StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in environment) variables[key] = value;
        var block = string.Concat(variables.OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase)
            .Select(v => v.Key + "=" + v.Value + "\0")) + "\0";

        var commandLine = new StringBuilder($"\"{fileName}\" {arguments}");
        using (outWrite)
        using (errWrite)
        {
            if (!CreateProcess(null, commandLine, IntPtr.Zero, IntPtr.Zero, true,
                    CreateBreakawayFromJob | CreateNoWindow | CreateUnicodeEnvironment,
                    block, workingDirectory, ref startup, out var info))
            {
                var failure = new Win32Exception();
                outRead.Dispose();
                errRead.Dispose();
                throw failure;
            }
            CloseHandle(info.Thread);
            return new BreakawayProcess(new SafeProcessHandle(info.Process, true),
                new StreamReader(new FileStream(outRead, FileAccess.Read, 4096, false), Encoding.UTF8),
                new StreamReader(new FileStream(errRead, FileAccess.Read, 4096, false), Encoding.UTF8));
        }
    }

    public Task WaitForExitAsync(CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            while (WaitForSingleObject(_process, 200) != 0) cancellationToken.ThrowIfCancellationRequested();
        }, cancellationToken);

    public int GetExitCode() =>
        GetExitCodeProcess(_process, out var code) ? (int)code : throw new Win32Exception();

    public void Dispose()
    {
        StandardOutput.Dispose();
        StandardError.Dispose();
        _process.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int Length;
        public IntPtr SecurityDescriptor;
        [MarshalAs(UnmanagedType.Bool)] public bool InheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, ref SecurityAttributes attributes, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(SafeFileHandle handle, uint mask, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcess(string? application, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint flags, string environment, string currentDirectory,
        ref StartupInfo startup, out ProcessInformation info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle handle, out uint code);
}
