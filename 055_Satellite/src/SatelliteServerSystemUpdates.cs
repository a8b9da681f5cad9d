/*
 * Runs a three-step system update, and each step refuses zones that are not managed. Stage
 * receives a zip over a TMB channel into a folder named by the update id under the data path. It
 * optionally checks a SHA-256 hash and then extracts the zip. Validate runs a program from that
 * folder and fails on a non-zero exit code. Install launches another program from the folder and
 * waits only briefly. All three find the folder by the same id, so Stage must run first. Each
 * returns null on success and throws SystemException on failure.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Json.Db;
using Galdezo.Json.Rpc;
using Galdezo.Satellite.BLL;
using Galdezo.Satellite.RPC;
using Galdezo.Satellite.Config;
using Galdezo.Server.Connector;
using Galdezo.Tmb;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;

partial class SatelliteServer : ISatelliteServerSystemUpdates
{
    [Galdezo.Json.Rpc.RpcMethod(Prefix = "SystemUpdate")]
    string ISatelliteServerSystemUpdates.Stage(Guid id, string version, string streamName, string hash = null)
    {
        if (!ZoneInstance.Managed)
        {
            throw new System.SystemException(StringHasher.Unhash("8D33B156F9DB8FE8D4040D20AFBC3F0457EC57E3BA", 0));
        }

        string installPath = Path.Combine(Configuration.DataPath, StringHasher.Unhash("1DA00E68C72F6AB411A936B5BBCCDB0DB8B882C51CDD", 0), id.ToString());
        string payloadPath = Path.Combine(Configuration.DataPath, StringHasher.Unhash("1DA00E68C72F6AB411A936B5BBCCDB0DB8B882C51CDD", 0), id.ToString() + StringHasher.Unhash("8D2E023E5FC0A4ECFFC8", 0));

        // Clearing the folder first lets the same id be staged again; ExtractToDirectory would
        // otherwise fail on files that already exist.
        if (Directory.Exists(installPath))
        {
            Directory.Delete(installPath, true);
        }

        Directory.CreateDirectory(installPath);

        var stream = m_tmb.GetChannel(streamName, 254).Stream;

        try
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // The CryptoStream hashes the bytes as they are copied to the payload file, so the
                // hash is complete only once the copy has finished and the stream is closed.
                using (CryptoStream s = new CryptoStream(stream, sha256Hash, CryptoStreamMode.Read))
                using (FileStream fs = File.Open(payloadPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    s.CopyTo(fs);
                }

                // The hash is checked only when the caller supplies one; a mismatch throws before
                // extraction is attempted.
                if(hash != null && sha256Hash.Hash.FastEquals(hash.ToByteArray())==false)
                {
                    throw new System.SystemException(StringHasher.Unhash("AF2E95A4443BE39B17D1", 0));
                }
            }
        }
        finally
        {
            // The channel stream is disposed whether or not the copy succeeded.
            if (stream != null)
                stream.Dispose();
        }


        try
        {
            // Any extraction error is replaced by a fixed SystemException, so the original
            // exception's message is not passed on.
            ZipFile.ExtractToDirectory(payloadPath, installPath);
        }
        catch (System.Exception)
        {
            throw new System.SystemException(StringHasher.Unhash("858784A712CD1D777CB0", 0));
        }
        finally
        {
            // The downloaded zip is deleted whether or not extraction succeeded; only the
            // extracted folder remains.
            File.Delete(payloadPath);
        }
        return null;
    }

    [Galdezo.Json.Rpc.RpcMethod(Prefix = "SystemUpdate")]
    string ISatelliteServerSystemUpdates.Validate(Guid id, string version, string hash = null)
    {
        if (!ZoneInstance.Managed)
        {
            throw new System.SystemException(StringHasher.Unhash("BDBB56FDC9B9A756DD2C87", 0));
        }

        string installPath = Path.Combine(Configuration.DataPath, StringHasher.Unhash("1DA00E68C72F6AB411A936B5BBCCDB0DB8B882C51CDD", 0), id.ToString());
        string filePath = Path.Combine(installPath, StringHasher.Unhash("1C432384B5C3FD0751B6C9864B", 0));
        
        ProcessWindowStyle style = ProcessWindowStyle.Hidden;

        // Checking first turns a missing program into this specific exception rather than an error
        // from Process.Start.
        if (!File.Exists(filePath))
        {
            throw new System.SystemException(StringHasher.Unhash("7B26B23A414DCF731DD4C0F62D9A", 0));
        }

        string basePath = Path.Combine(Configuration.BasePath, StringHasher.Unhash("5F07A6DC"));
        ProcessStartInfo processStartInfo = new ProcessStartInfo() {
            FileName = filePath,
            Arguments = StringHasher.Unhash("C71EA0E6FE049B83", 0) + basePath + StringHasher.Unhash("0CE10CA89F7201F459E1", 0) + id.ToString() + StringHasher.Unhash("E81A6EBECC1E7D337A3F89", 0),
            WorkingDirectory = installPath,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            WindowStyle = style
        };

        try
        {
            using (Process process = Process.Start(processStartInfo))
            {

                // Draining output and error together keeps the child from blocking on a full pipe;
                // the text itself is discarded.
                Task.WaitAll(new Task<string>[] {
                    process.StandardOutput.ReadToEndAsync(),
                    process.StandardError.ReadToEndAsync()
                });

                // Called after both streams have ended, so that ExitCode is valid when it is read
                // below.
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    throw new System.SystemException(string.Format(StringHasher.Unhash("24502EF931149079EC2FE3", 0), process.ExitCode));
                }                    
            }
        }
        catch (Exception )
        {
            throw;
        }

        return null;
    }

    [Galdezo.Json.Rpc.RpcMethod(Prefix = "SystemUpdate")]
    string ISatelliteServerSystemUpdates.Install(Guid id, string version, string hash = null)
    {
        if (!ZoneInstance.Managed)
        {
            throw new System.SystemException(StringHasher.Unhash("BD9BEA1D37212B414849B6", 0));
        }

        string installPath = Path.Combine(Configuration.DataPath, StringHasher.Unhash("1DA00E68C72F6AB411A936B5BBCCDB0DB8B882C51CDD", 0), id.ToString());
        string filePath = Path.Combine(installPath, StringHasher.Unhash("93967428CC921316FC9D63", 0));

        ProcessWindowStyle style = ProcessWindowStyle.Hidden;

        string basePath = Path.Combine(Configuration.BasePath, StringHasher.Unhash("DF3B83268C115BB1FDC3"));
        ProcessStartInfo processStartInfo = new ProcessStartInfo() {
            FileName = filePath,
            Arguments = StringHasher.Unhash("61B4E586B9A2724E7AA7B876F8E44BF09FA0180C", 0) + basePath + StringHasher.Unhash("9DF3A05B5C9BAD51272BA95D", 0) + id.ToString() + StringHasher.Unhash("F288D99C97F01AD6E94A", 0),
            WorkingDirectory = installPath,
            UseShellExecute = false,
            WindowStyle = style
        };

        int? exitCode = null;
        using (Process process = Process.Start(processStartInfo))
        {
            // Waits at most 5000 ms. If the program is still running, exitCode stays null and the
            // process keeps running after disposal.
            if (process.WaitForExit(5000))
            {
                exitCode = process.ExitCode;
            }
        }
        // Only a quick non-zero exit counts as failure. Exit 0 succeeds, exit 2 within five
        // seconds throws with code 2, and a program still running at five seconds returns success.
        if((exitCode.HasValue)&&(exitCode.Value != 0))
        {
            throw new System.SystemException(string.Format(StringHasher.Unhash("30A6A336BC992E086E93C32BD3", 0), exitCode.Value));
        }

        return null;
    }
}
