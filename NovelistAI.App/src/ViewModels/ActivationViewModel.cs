/*
 * Backs the licence panel. Construction reads the machine code from the hardware fingerprint,
 * loads any saved licence and checks it against that code. The Activate command verifies the
 * entered code against the machine code, saves a licence file on success and raises the static
 * ActivationChanged event. The copy commands place text on the clipboard. Every step reports
 * through ActivationResult, the panel's single status line.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovelistAI.Activation;
using NovelistAI.Core.Enums;

namespace NovelistAI.App.ViewModels;

/// <summary>
/// 激活 / 授权面板 ViewModel。
/// 显示机器码，提供复制按钮，验证激活码，持久化授权。
/// </summary>
public partial class ActivationViewModel : ObservableObject
{
    private readonly ActivationLicenseService _licenseService;

    /// <summary>激活类型列表。</summary>
    public Array ActivationTypes => Enum.GetValues(typeof(Core.Enums.ActivationType));

    [ObservableProperty]
    private string _machineCode = string.Empty;

    [ObservableProperty]
    private string _activationCode = string.Empty;

    [ObservableProperty]
    private string _licensee = string.Empty;

    [ObservableProperty]
    private string _activationResult = string.Empty;

    [ObservableProperty]
    private bool _isActivated;

    [ObservableProperty]
    private ActivationType _selectedActivationType = ActivationType.None;

    public ActivationViewModel()
    {
        _licenseService = new ActivationLicenseService();
        // LoadMachineCodeAsync awaits an already completed task, so this whole initialisation
        // finishes synchronously before the constructor returns.
        InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        await LoadMachineCodeAsync();

        var license = _licenseService.LoadLicense();
        if (license != null)
        {
            Licensee = license.Licensee;
            ActivationCode = license.ActivationCode;
        }

        // Validation uses the MachineCode set above, which is why the machine code must be loaded
        // first; the returned data is not used here.
        var (valid, message, data) = _licenseService.ValidateLocalLicense(MachineCode);
        IsActivated = valid;
        if (valid)
        {
            ActivationResult = message;
        }
        else
        {
            // On first start the status is still empty, so the prompt is shown; any earlier text
            // is kept.
            ActivationResult = string.IsNullOrEmpty(ActivationResult)
                ? $"尚未激活，请输入{"激活码"}。"
                : ActivationResult;
        }
    }

    /// <summary>加载机器码。</summary>
    private async Task LoadMachineCodeAsync()
    {
        try
        {
            var fingerprint = new HardwareFingerprint();
            MachineCode = fingerprint.GenerateMachineCode();
        }
        catch
        {
            // The placeholder keeps MachineCode non-empty, so Activate's guard passes and
            // verification runs against this text.
            MachineCode = "UNKNOWN-CODE";
        }

        await Task.CompletedTask;
    }

    /// <summary>激活命令。</summary>
    [RelayCommand]
    private void Activate()
    {
        // Blank input clears the activated state without calling the service.
        if (string.IsNullOrWhiteSpace(ActivationCode) || string.IsNullOrWhiteSpace(MachineCode))
        {
            ActivationResult = "请输入激活码。";
            IsActivated = false;
            return;
        }

        try
        {
            // Both values are trimmed so pasted surrounding spaces do not cause a failure; the
            // same trimmed values are saved below.
            var (success, message, data) = _licenseService.Verify(ActivationCode.Trim(), MachineCode.Trim());
            IsActivated = success;

            if (success)
            {
                _licenseService.SaveLicense(new ActivationLicenseService.LicenseFile
                {
                    MachineCode = MachineCode.Trim(),
                    ActivationCode = ActivationCode.Trim(),
                    Licensee = Licensee?.Trim() ?? string.Empty,
                    ActivatedAt = DateTime.Now
                });

                // A null result or a missing expiry gives an empty suffix; otherwise the date is
                // appended as yyyy-MM-dd.
                var expiresDesc = data?.ExpiresAt.HasValue == true
                    ? $"，有效期至 {data.ExpiresAt.Value:yyyy-MM-dd}"
                    : "";
                // The licensee name is included only when one was entered.
                ActivationResult = !string.IsNullOrWhiteSpace(Licensee)
                    ? $"激活成功！{Licensee} 已获授权{expiresDesc}。"
                    : $"激活成功！{expiresDesc}";

                // Raised only after the licence file is saved, so listeners that reread it see the
                // new licence.
                ActivationGlobalService.NotifyActivationChanged();
            }
            else
            {
                ActivationResult = $"激活失败：{message}";
            }
        }
        catch (Exception ex)
        {
            // Exceptions from verifying or saving are shown as status text rather than propagated.
            ActivationResult = $"激活异常：{ex.Message}";
        }
    }

    /// <summary>复制机器码到剪贴板。</summary>
    [RelayCommand]
    private void CopyMachineCode()
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard; the catch below
            // reports that instead.
            Clipboard.SetText(MachineCode);
            ActivationResult = "机器码已复制到剪贴板。请通过微信 author_wx01 或 QQ 100000001 发给作者获取激活码。";
        }
        catch
        {
            ActivationResult = "复制失败，请手动复制机器码。";
        }
    }

    /// <summary>
    /// 通用复制命令：复制任意文本（用于一键复制微信号 / QQ 号）。
    /// </summary>
    /// <param name="text">要复制到剪贴板的文本。</param>
    [RelayCommand]
    private void CopyText(string? text)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                ActivationResult = "内容为空，无法复制。";
                return;
            }

            Clipboard.SetText(text);

            // The two exact contact strings get tailored instructions; any other text gets a
            // generic confirmation.
            if (text == "author_wx01")
            {
                ActivationResult = $"微信号 {text} 已复制到剪贴板。直接在微信里粘贴搜索，加好友后把机器码发过去即可。";
            }
            else if (text == "100000001")
            {
                ActivationResult = $"QQ 号 {text} 已复制到剪贴板。加好友后把机器码发过去即可，工作日一般 1 小时内回复。";
            }
            else
            {
                ActivationResult = $"已复制到剪贴板：{text}";
            }
        }
        catch
        {
            ActivationResult = "复制失败，请手动选中并复制。";
        }
    }
}

/// <summary>
/// 全局激活状态事件服务。
/// 当激活状态变化时触发。
/// </summary>
public static class ActivationGlobalService
{
    /// <summary>激活状态发生变化时触发。</summary>
    public static event EventHandler? ActivationChanged;

    /// <summary>
    /// The sender is null because the service is static; handlers run synchronously on the caller's
    /// thread.
    /// </summary>
    public static void NotifyActivationChanged()
        => ActivationChanged?.Invoke(null, EventArgs.Empty);
}
