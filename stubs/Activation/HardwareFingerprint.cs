/*
 * STAND-IN for the maker's machine fingerprint: a machine code hashed from this machine's name,
 * system and processor count, stable across runs on the same machine.
 */
using System.Security.Cryptography;
using System.Text;

namespace NovelistAI.Activation;

public class HardwareFingerprint
{
    public string GenerateMachineCode()
    {
        var source = $"{Environment.MachineName}|{Environment.OSVersion.VersionString}|{Environment.ProcessorCount}";
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }
}
