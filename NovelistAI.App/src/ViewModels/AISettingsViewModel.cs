/*
 * Backs the AI settings screen: it loads saved engine configurations through IAIConfigService,
 * registers each with AIEngineManager, and keeps the bound Engines list, the selected engine and
 * the active engine id in step. Commands that edit an engine persist it first and then re-register
 * it, so the manager works from the same object the config service just stored. Per-task routes
 * are built after the engines, because each route's dropdown copies the current Engines list, and
 * are saved back both as TaskRouting records and as manager routing calls. Changing SelectedEngine
 * or SelectedProvider runs partial hooks that refresh the model list or overwrite the engine's
 * endpoint fields with a preset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovelistAI.AI.Management;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Services;

namespace NovelistAI.App.ViewModels
{
    public partial class AISettingsViewModel : ObservableObject
    {
        /// <summary>
        /// The manager holds the live engine instances and routing; the config service holds the
        /// persisted copies. Most commands touch both, storage first.
        /// </summary>
        private readonly AIEngineManager _engineManager;
        private readonly IAIConfigService _configService;

        /// <summary>
        /// The attributes make the toolkit-generated setter also raise change notifications for
        /// every derived flag that reads SelectedEngine, so bindings on them refresh together.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSelectedEngine))]
        [NotifyPropertyChangedFor(nameof(IsOllamaProvider))]
        [NotifyPropertyChangedFor(nameof(IsNotOllamaProvider))]
        [NotifyPropertyChangedFor(nameof(IsActiveEngine))]
        [NotifyPropertyChangedFor(nameof(IsNotActiveEngine))]
        private AIEngineConfig? _selectedEngine;

        [ObservableProperty]
        private bool _isTesting;

        /// <summary>
        /// Compared against SelectedEngine.Id in IsActiveEngine; its attributes refresh both active
        /// flags whenever it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsActiveEngine))]
        [NotifyPropertyChangedFor(nameof(IsNotActiveEngine))]
        private Guid? _activeEngineId;

        public bool HasSelectedEngine => SelectedEngine != null;
        public bool IsOllamaProvider => SelectedEngine?.Provider?.Equals("ollama", StringComparison.OrdinalIgnoreCase) == true;
        public bool IsNotOllamaProvider => !IsOllamaProvider;
        /// <summary>
        /// Nullable comparison: with no selection and no active engine, null == null makes this
        /// true, so IsNotActiveEngine is false in that state.
        /// </summary>
        public bool IsActiveEngine => SelectedEngine?.Id == ActiveEngineId;
        public bool IsNotActiveEngine => !IsActiveEngine;

        /// <summary>
        /// Replaced with a new collection, not edited in place, on load and in SetActive, so the
        /// list binding receives a fresh source.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<AIEngineConfig> _engines = new();

        public ObservableCollection<AIEngineConfig> DisabledRouteOptions { get; } = new()
        {
            new AIEngineConfig { Id = Guid.Empty, Name = "【不启用】跳过对应功能" }
        };

        [ObservableProperty]
        private string _testResult = string.Empty;

        /// <summary>
        /// The initial lowercase value matches none of the preset names, so the first assignment of
        /// a display name such as "DeepSeek" always counts as a change and runs
        /// OnSelectedProviderChanged.
        /// </summary>
        [ObservableProperty]
        private string _selectedProvider = "deepseek";

        [ObservableProperty]
        private ObservableCollection<string> _availableModels = new();

        [ObservableProperty]
        private ObservableCollection<TaskRouteItem> _taskRoutes = new();

        /// <summary>
        /// These display names are exactly the case labels in ApplyProviderPreset; a name outside
        /// this list would leave the engine's fields unchanged.
        /// </summary>
        public List<string> Providers { get; } = new()
        {
            "DeepSeek", "OpenAI", "通义千问", "月之暗面", "智谱", "小米MiMo", "Ollama"
        };

        /// <summary>
        /// Loading is started without awaiting, so the constructor returns before Engines and
        /// TaskRoutes are filled.
        /// </summary>
        public AISettingsViewModel(AIEngineManager engineManager, IAIConfigService configService)
        {
            _engineManager = engineManager;
            _configService = configService;
            // Any exception from loading, including one from LoadTaskRoutesAsync, is shown in
            // TestResult, and the lists stay as far as they got.
            LoadEnginesAsync();
        }

        private async Task LoadEnginesAsync()
        {
            try
            {
                var saved = await _configService.LoadEnginesAsync();
                // New list so bindings get a fresh engine source.
                Engines = new ObservableCollection<AIEngineConfig>(saved);
                // Every saved engine is handed to the manager before the active id is read, so the
                // manager knows all engines when it reports which one is active.
                foreach (var engine in saved)
                {
                    _engineManager.RegisterEngine(engine);
                }
                // A fresh manager knows no active engine: the stored flag SetActive saved is handed on.
                var storedActive = saved.FirstOrDefault(e => e.IsActive);
                if (storedActive != null) _engineManager.SetActiveEngine(storedActive.Id);

                // Only one engine may be IsActive: sync flags with the manager's active engine.
                ActiveEngineId = _engineManager.GetActiveEngineId();
                // Rewrites IsActive from the manager's answer: with engines A and B and the
                // manager reporting B, A becomes false and B true, whatever the stored flags said.
                foreach (var e in Engines)
                {
                    e.IsActive = e.Id == ActiveEngineId;
                }

                if (Engines.Count > 0)
                {
                    // Prefers the active engine and falls back to the first; assigning it fires
                    // OnSelectedEngineChanged, which may start a silent model fetch.
                    SelectedEngine = Engines.FirstOrDefault(e => e.Id == ActiveEngineId) ?? Engines[0];
                }

                // Must run after Engines is set, because every route dropdown copies the engines
                // that exist at this moment; saving, activating and removing an engine rebuild them.
                await LoadTaskRoutesAsync();
            }
            catch (Exception ex)
            {
                TestResult = $"加载AI配置失败：{ex.Message}";
            }
        }

        // 没有保存记录的任务默认指向 ActiveEngine。
        // 如果用户之前显式关闭了某个子任务，TaskRouting 里会记录空的 EngineId，
        // 下拉框显示成【不启用】，保存/载入都保持一致行为，不会回落成 ActiveEngine。
        private async Task LoadTaskRoutesAsync()
        {
            // Only the chapter-writing task has CanDisable false, so it never gets the placeholder
            // entry and is never left unrouted when an engine exists.
            var definitions = new[]
            {
                (TaskType: "writing",          Display: "章节写作", CanDisable: false),
                (TaskType: "character_design", Display: "人物设计", CanDisable: true),
                (TaskType: "plot_structure",   Display: "情节架构", CanDisable: true),
                (TaskType: "editing",          Display: "审查编辑", CanDisable: true),
                (TaskType: "analysis",         Display: "分析",     CanDisable: true),
            };

            var saved = await _configService.LoadTaskRoutingsAsync();
            // ToDictionary throws on a repeated TaskType, which would abort route loading.
            var savedMap = saved.ToDictionary(r => r.TaskType, r => r.EngineId);

            var routes = new ObservableCollection<TaskRouteItem>();
            foreach (var def in definitions)
            {
                var item = new TaskRouteItem { DisplayName = def.Display, TaskType = def.TaskType, CanDisable = def.CanDisable };

                // 不启用（Guid.Empty）放首位，才能可靠地显示【不启用】而不是 null
                if (def.CanDisable)
                {
                    item.DropdownEngines.Add(new AIEngineConfig { Id = Guid.Empty, Name = "【不启用】跳过对应功能" });
                }

                // Dropdowns hold the same AIEngineConfig instances as Engines, so renames show up
                // in every route list.
                foreach (var engine in Engines)
                {
                    item.DropdownEngines.Add(engine);
                }

                // 优先使用保存的路由，其次 ActiveEngine，最后第一个列表项。
                // A saved route to an engine no longer in Engines counts as no record.
                if (savedMap.TryGetValue(def.TaskType, out var savedId) && (!savedId.HasValue || Engines.Any(e => e.Id == savedId)))
                {
                    // Trace: a saved "editing" record with a null EngineId stays null and shows
                    // the placeholder; a saved "writing" record with null falls back to
                    // ActiveEngineId; a task with no record uses ActiveEngineId, or for writing
                    // only the first engine when no engine is active.
                    // Saved routes are handed on to the manager too, unless the engine is not
                    // registered yet.
                    if (savedId.HasValue) { item.SelectedEngineId = savedId; if (_engineManager.GetEngine(savedId.Value) != null) _engineManager.SetRouting(def.TaskType, savedId.Value); }
                    else if (def.CanDisable) { item.SelectedEngineId = null; _engineManager.DisableRouting(def.TaskType); } // 子任务空记录：保持【不启用】
                    else if (ActiveEngineId.HasValue) { item.SelectedEngineId = ActiveEngineId; } // 核心任务空记录回落到 ActiveEngine
                }
                else if (ActiveEngineId.HasValue)
                {
                    item.SelectedEngineId = ActiveEngineId;
                }
                else if (!def.CanDisable && Engines.Count > 0)
                {
                    item.SelectedEngineId = Engines[0].Id;
                }

                routes.Add(item);
            }

            TaskRoutes = routes;
        }

        [RelayCommand]
        private async Task SaveRouting()
        {
            // Collects display names of tasks switched off so the status message can list them.
            var disabledList = new List<string>();

            foreach (var item in TaskRoutes)
            {
                var routing = new TaskRouting
                {
                    TaskType = item.TaskType,
                    EngineId = item.SelectedEngineId
                };
                // Each route is stored before the manager is updated, one record per task,
                // including records whose EngineId is null.
                await _configService.SaveTaskRoutingAsync(routing);

                // A null id means either the placeholder on an optional task or no choice on the
                // writing task; the branches below tell the two apart by CanDisable. If writing
                // has no id and no active engine exists, only the null record is stored and the
                // manager is not called.
                if (item.SelectedEngineId.HasValue)
                {
                    _engineManager.SetRouting(item.TaskType, item.SelectedEngineId.Value);
                }
                else if (item.CanDisable)
                {
                    // 选了【不启用】：标记为停用。
                    _engineManager.DisableRouting(item.TaskType);
                    disabledList.Add(item.DisplayName);
                }
                else if (ActiveEngineId.HasValue)
                {
                    // 章节写作是核心任务，不能停用，回落到 ActiveEngine。
                    _engineManager.SetRouting(item.TaskType, ActiveEngineId.Value);
                }
            }

            // Example: switching off character design and analysis yields a message listing those
            // two display names joined by the list separator.
            if (disabledList.Count == 0)
            {
                TestResult = "任务路由已保存。章节写作建议用非推理引擎（避免思考吃光正文），人物/情节/分析可用推理引擎。";
            }
            else
            {
                TestResult = "任务路由已保存。以下子任务已设置为不启用，对应功能会直接跳过：" +
                             string.Join("、", disabledList) + "。";
            }
        }

        private void ApplyProviderPreset(string provider, AIEngineConfig config)
        {
            // Matches display names from Providers, not the lowercase provider ids written into
            // config.Provider.
            switch (provider)
            {
                case "DeepSeek":
                    config.Provider = "deepseek";
                    config.ApiUrl = "https://api.deepseek.com/v1/chat/completions";
                    config.DefaultModel = "deepseek-chat";
                    config.Type = AIEngineType.Cloud;
                    break;
                case "OpenAI":
                    config.Provider = "openai";
                    config.ApiUrl = "https://api.openai.com/v1/chat/completions";
                    config.DefaultModel = "gpt-4o";
                    config.Type = AIEngineType.Cloud;
                    break;
                case "通义千问":
                    config.Provider = "qwen";
                    config.ApiUrl = "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions";
                    config.DefaultModel = "qwen-plus";
                    config.Type = AIEngineType.Cloud;
                    break;
                case "月之暗面":
                    config.Provider = "moonshot";
                    config.ApiUrl = "https://api.moonshot.cn/v1/chat/completions";
                    config.DefaultModel = "moonshot-v1-8k";
                    config.Type = AIEngineType.Cloud;
                    break;
                case "智谱":
                    config.Provider = "zhipu";
                    config.ApiUrl = "https://open.bigmodel.cn/api/paas/v4/chat/completions";
                    config.DefaultModel = "glm-4";
                    config.Type = AIEngineType.Cloud;
                    break;
                case "小米MiMo":
                    config.Provider = "xiaomi";
                    config.ApiUrl = "https://api.xiaomimimo.com/v1/chat/completions";
                    config.DefaultModel = "mimo-v2.5-pro";
                    config.Type = AIEngineType.Cloud;
                    break;
                case "Ollama":
                    config.Provider = "ollama";
                    config.ApiUrl = "http://localhost:11434/";
                    config.DefaultModel = "llama3";
                    config.Type = AIEngineType.Local;
                    break;
            }

            // 通知UI刷新 IsOllamaProvider 相关绑定
            OnPropertyChanged(nameof(SelectedEngine));
            // The preset mutates the selected instance in place, so the SelectedEngine setter
            // never fires; these raises make the bindings reread Provider and the derived flags.
            OnPropertyChanged(nameof(IsOllamaProvider));
            OnPropertyChanged(nameof(IsNotOllamaProvider));
        }

        [RelayCommand]
        private void AddEngine()
        {
            // The new engine exists only in memory until ApplyChanges, TestConnection or GetModels
            // saves it, or it is removed.
            var newEngine = new AIEngineConfig
            {
                Name = "新AI引擎",
                Type = AIEngineType.Cloud,
                Provider = "deepseek",
                ApiUrl = "https://api.deepseek.com/v1/chat/completions",
                DefaultModel = "deepseek-chat",
                ApiKey = string.Empty,
                IsActive = false,
                MaxTokens = 4096,
                Temperature = 0.8
            };
            Engines.Add(newEngine);
            SelectedEngine = newEngine;
            // Setting the selection first matters: the provider change hook then applies the
            // preset to this new engine rather than to the previous one.
            SelectedProvider = "DeepSeek";
        }

        [RelayCommand]
        private void AddOllamaEngine()
        {
            var newEngine = new AIEngineConfig
            {
                Name = "Ollama本地模型",
                Type = AIEngineType.Local,
                Provider = "ollama",
                ApiUrl = "http://localhost:11434/",
                DefaultModel = "llama3",
                ApiKey = string.Empty,
                IsActive = false,
                MaxTokens = 4096,
                Temperature = 0.8
            };
            Engines.Add(newEngine);
            SelectedEngine = newEngine;
            // As with AddEngine, the provider assignment runs the preset on the freshly selected
            // engine; the values written match those set above.
            SelectedProvider = "Ollama";
        }

        [RelayCommand]
        private void AddMiMoEngine()
        {
            var newEngine = new AIEngineConfig
            {
                Name = "小米MiMo",
                Type = AIEngineType.Cloud,
                Provider = "xiaomi",
                ApiUrl = "https://api.xiaomimimo.com/v1/chat/completions",
                DefaultModel = "mimo-v2.5-pro",
                ApiKey = string.Empty,
                IsActive = false,
                MaxTokens = 4096,
                Temperature = 0.8
            };
            Engines.Add(newEngine);
            SelectedEngine = newEngine;
            SelectedProvider = "小米MiMo";
        }

        [RelayCommand]
        private async Task RemoveEngine()
        {
            // The engine is deleted from storage, then from the manager, then from the list;
            // clearing the selection afterwards also clears AvailableModels through the selection
            // hook. Removing the active engine hands that role to the one the manager now writes with.
            if (SelectedEngine == null)
                return;
            await _configService.DeleteEngineAsync(SelectedEngine.Id);
            _engineManager.RemoveEngine(SelectedEngine.Id);
            if (ActiveEngineId == SelectedEngine.Id) ActiveEngineId = _engineManager.GetActiveEngineId();
            Engines.Remove(SelectedEngine);
            SelectedEngine = null;
            await LoadTaskRoutesAsync();
        }

        // 保存并注册当前选中的引擎配置；切换当前使用的引擎由【设为当前】负责。
        [RelayCommand]
        private async Task ApplyChanges()
        {
            // Does not touch IsActive or ActiveEngineId; saving an engine here leaves the current
            // engine unchanged.
            if (SelectedEngine == null) return;
            await _configService.SaveEngineAsync(SelectedEngine);
            _engineManager.RegisterEngine(SelectedEngine);
            await LoadTaskRoutesAsync();
            TestResult = "配置已保存并注册成功！";
        }

        // Mark the selected engine as the only active one, persist every engine, then rebuild
        // Engines and reselect the same engine so the bindings re-evaluate.
        [RelayCommand]
        private async Task SetActive()
        {
            if (SelectedEngine == null) return;

            // Only one engine may be active: clear flags on all in memory, then persist each row
            foreach (var e in Engines)
            {
                // Exactly one engine ends with IsActive true: the selected one; all others are set
                // false before any of them are saved.
                e.IsActive = e.Id == SelectedEngine.Id;
            }
            foreach (var e in Engines)
            {
                // Every engine is saved, not only the selected one, so the cleared flags on the
                // others are persisted too.
                await _configService.SaveEngineAsync(e);
            }

            _engineManager.SetActiveEngine(SelectedEngine.Id);
            ActiveEngineId = SelectedEngine.Id;
            OnPropertyChanged(nameof(IsActiveEngine));

            // Rebuild Engines so the list re-binds
            var selected = SelectedEngine;
            var all = Engines.ToList();
            // The rebuilt collection holds the same instances, so the lookup below returns the
            // same object; the generated setter then sees no change and the selection hook does
            // not run again.
            Engines = new ObservableCollection<AIEngineConfig>(all);
            SelectedEngine = Engines.FirstOrDefault(e => e.Id == selected?.Id);
            await LoadTaskRoutesAsync();

            // Falls back to the captured engine in case the lookup finds nothing.
            var target = SelectedEngine ?? selected;
            TestResult = target != null
                ? $"已将《{target.Name}》设为当前使用的AI引擎。\n模型：{target.DefaultModel}"
                : "已设置当前使用的AI引擎。";
        }

        [RelayCommand]
        private async Task TestConnection()
        {
            if (SelectedEngine == null) return;
            // IsTesting is reset in finally, so it returns to false even when saving or the test
            // throws.
            IsTesting = true;
            TestResult = "正在测试连接...";
            try
            {
                // 先保存配置再测试连接
                await _configService.SaveEngineAsync(SelectedEngine);

                // Uses the engine instance returned by registration, so the test runs against the
                // settings just saved.
                var engine = _engineManager.RegisterEngine(SelectedEngine);
                var success = await engine.TestConnectionAsync();
                TestResult = success ? "连接成功！" : "连接失败！请检查API地址和Key。";
            }
            catch (Exception ex)
            {
                TestResult = $"连接异常：{ex.Message}";
            }
            finally
            {
                IsTesting = false;
            }
        }

        [RelayCommand]
        private async Task GetModels()
        {
            if (SelectedEngine == null) return;
            try
            {
                TestResult = "正在获取模型列表...";
                await _configService.SaveEngineAsync(SelectedEngine);

                var engine = _engineManager.RegisterEngine(SelectedEngine);
                var models = await engine.GetAvailableModelsAsync();

                // The collection is bound to the UI, so it is cleared and refilled on the
                // dispatcher thread after the await.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    AvailableModels.Clear();
                    foreach (var m in models)
                        AvailableModels.Add(m);
                });

                // Example: three models found produce a message with the count 3 and the three
                // names joined by commas; an empty result gives the hint about the address or
                // local server.
                TestResult = models.Count > 0
                    ? $"成功获取 {models.Count} 个模型：{string.Join(", ", models)}"
                    : "未获取到模型列表，请检查API地址或Ollama服务是否启动。";
            }
            catch (Exception ex)
            {
                TestResult = $"获取模型失败：{ex.Message}";
            }
        }

    /// <summary>
    /// 选中Ollama引擎时自动静默获取模型列表
    /// </summary>
    partial void OnSelectedEngineChanged(AIEngineConfig? value)
    {
        // Same case-insensitive provider test as IsOllamaProvider. The fetch is discarded rather
        // than awaited, so selection changes do not wait on the network; any other selection,
        // including null, empties the model list at once.
        if (value?.Provider?.Equals("ollama", StringComparison.OrdinalIgnoreCase) == true)
        {
            // 选中Ollama时，静默获取模型列表
            _ = RefreshModelsSilentlyAsync();
        }
        else
        {
            AvailableModels.Clear();
        }
    }

    private async Task RefreshModelsSilentlyAsync()
    {
        // Captured before the first await, so a selection changed or cleared meanwhile is neither
        // saved nor fetched, and its model list is left to its own refresh.
        var selected = SelectedEngine!;
        try
        {
            // Saves and registers the selection before fetching, the same order as GetModels; any
            // exception, including one from that save, gets no status message.
            await _configService.SaveEngineAsync(selected);
            var engine = _engineManager.RegisterEngine(selected);
            var models = await engine.GetAvailableModelsAsync();
            if (SelectedEngine != selected) return;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                AvailableModels.Clear();
                foreach (var m in models)
                    AvailableModels.Add(m);
            });
        }
        catch
        {
            // 获取失败时不提示，但清空上一个引擎的模型列表
            if (SelectedEngine == selected) AvailableModels.Clear();
        }
    }

    /// <summary>
    /// 切换Provider时自动更新API地址和默认模型
    /// </summary>
    partial void OnSelectedProviderChanged(string value)
    {
        // Without a selected engine there is nothing to apply a preset to, so the provider choice
        // alone changes nothing.
        if (SelectedEngine == null) return;
        ApplyProviderPreset(value, SelectedEngine);
    }
}
}
