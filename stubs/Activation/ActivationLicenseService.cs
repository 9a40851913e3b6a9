/*
 * STAND-IN for the maker's licence module (NovelistAI.Activation), which cannot be had here.
 * The licence file is really read and written (JSON under the user's local application data),
 * but no activation code is ever accepted: Verify and ValidateLocalLicense always refuse, so
 * everything behind the licence check stays locked.
 */
using System.Text.Json;

namespace NovelistAI.Activation;

public class ActivationLicenseService
{
    private const string RefusedMessage = "授权服务不可用（本地替身），激活码无法验证";

    private readonly string _licensePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NovelistAI", "license.json");

    public class LicenseFile
    {
        public string MachineCode { get; set; } = string.Empty;
        public string ActivationCode { get; set; } = string.Empty;
        public string Licensee { get; set; } = string.Empty;
        public DateTime ActivatedAt { get; set; }
    }

    public class LicenseData
    {
        public DateTime? ExpiresAt { get; set; }
    }

    public LicenseFile? LoadLicense()
    {
        if (!File.Exists(_licensePath)) return null;
        try
        {
            return JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(_licensePath));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void SaveLicense(LicenseFile license)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_licensePath)!);
        File.WriteAllText(_licensePath, JsonSerializer.Serialize(license));
    }

    public (bool Success, string Message, LicenseData? Data) Verify(string activationCode, string machineCode) =>
        (false, RefusedMessage, null);

    public (bool Valid, string Message, LicenseData? Data) ValidateLocalLicense(string machineCode) =>
        (false, LoadLicense() == null ? "未激活" : RefusedMessage, null);
}
