/*
 * Wraps file operations in a retry loop that repeats on exceptions judged transient, for files
 * another part of the program may be writing at the same moment. The move, copy and shared-read
 * helpers all go through Run.
 */
using System;
using System.IO;
using System.Threading;

namespace PigeonChat.Utils;

/// <summary>音视频等大文件 IO 重试，避免与并发写缓存冲突。</summary>
internal static class FileIoRetry
{
    public static T Run<T>(Func<T> action, int attempts = 10, int delayMs = 40)
    {
        Exception? last = null;
        for (var i = 1; i <= attempts; i++)
        {
            try
            {
                return action();
            }
            catch (Exception ex) when (IsTransient(ex) && i < attempts)
            {
                last = ex;
                Thread.Sleep(delayMs * i);
            }
        }

        // Reached only when attempts is below 1; otherwise the last attempt either returns or
        // throws.
        throw last ?? new IOException("file io retry exhausted");
    }

    public static void Run(Action action, int attempts = 10, int delayMs = 40)
    {
        Run(() =>
        {
            action();
            return 0;
        }, attempts, delayMs);
    }

    /// <summary>读文件时不阻止其他进程写入或删除。</summary>
    public static FileStream OpenSharedRead(string path, int bufferSize = 1024 * 1024)
    {
        return Run(() => new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize,
            FileOptions.SequentialScan));
    }

    public static void MoveOverwrite(string source, string destination)
    {
        Run(() =>
        {
            // This runs inside the retried action, so each attempt clears the read-only flag
            // again.
            ClearReadOnly(destination);
            File.Move(source, destination, overwrite: true);
        });
    }

    public static void CopyOverwrite(string source, string destination)
    {
        Run(() =>
        {
            ClearReadOnly(destination);
            File.Copy(source, destination, overwrite: true);
        });
    }

    public static bool IsTransient(Exception ex)
    {
        if (ex is UnauthorizedAccessException) return true;
        // These are IOException subclasses, so they must be ruled out before the IOException test;
        // a missing path is not retried.
        if (ex is FileNotFoundException or DirectoryNotFoundException) return false;
        return ex is IOException;
    }

    private static void ClearReadOnly(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var attrs = File.GetAttributes(path);
            if ((attrs & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
        }
        catch
        {
            // ignore
        }
    }
}
