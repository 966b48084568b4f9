/*
 * Code-behind for the import wizard: it builds the row controls used by the list templates, adds
 * the files a user picks to the wizard view model, and runs two ways of finishing. Both finishing
 * paths collect session ids from the current extractions, the single import session and the
 * continuation sessions. They then archive the current session and refresh the customer profile,
 * either from the saved snapshot or from a merge of those sessions. The confirm path first builds
 * drafts under a progress loop and opens the confirmation dialog, and it archives only after that.
 * Without a customer id, the finalize button only hands the result to the primary assistant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AI_CRM.Application.Import;
using AI_CRM.Core.Entities;
using AI_CRM.Core.Importing;
using AI_CRM.Desktop.ViewModels.Import;
using AI_CRM.Desktop.ViewModels.Dialogs;
using AI_CRM.Desktop.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;

namespace AI_CRM.Desktop.Views.Import;

public partial class ImportWizardView : UserControl
{
    public ImportWizardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null whenever DataContext is not the wizard view model, so every handler checks it before
    /// doing any work.
    /// </summary>
    private ImportWizardViewModel? VM => DataContext as ImportWizardViewModel;

    // CustomerDetailViewModel 开启本向导后，在 DataContext 上挂了 WizardCompleted 与 CustomerIdForEnrichment；
    // 单独打开（ImportWizardViewModel(null)）就没有这两个依赖，向导内部跳过"归档 + 刷新画像"那段。
    private CustomerDetailViewModel? DetailVM => DataContext as CustomerDetailViewModel;

    // ── 模板中的控件 ────────────────────────────────────────────

    // 列表行的勾选框（IsSelected 双向绑定）
    private static Control BuildSelectionCheckBox()
    {
        var box = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Two-way binding, so ticking the box writes IsSelected back to the row item and not only
        // displays it.
        box.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        return box;
    }

    // 素材缩略图
    private Control BuildPreviewImage()
    {
        var image = new Image
        {
            Height = 56d,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(2d, 2d, 2d, 2d),
        };
        // The path string becomes a bitmap through the PathToBitmapConverter resource looked up
        // from this control, which is why this builder is an instance method while the others are
        // static; the parameter is handed to that converter as a string.
        image.Bind(Image.SourceProperty, new Binding("PreviewImagePath")
        {
            Converter = this.FindResource("PathToBitmapConverter") as IValueConverter,
            ConverterParameter = "240",
        });
        return image;
    }

    // 候选客户下拉框
    private ComboBox BuildCandidateCombo()
    {
        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildCandidateItem()),
        };
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Candidates"));
        // OneWay means a user pick is not written back through this binding; it travels through
        // CandidateCombo_SelectionChanged instead, which moves the view model's ActiveCardIndex.
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedCandidate") { Mode = BindingMode.OneWay });
        // Registered for Direct and Bubble so the handler receives this combo's own
        // SelectionChanged event.
        combo.AddHandler(SelectingItemsControl.SelectionChangedEvent, CandidateCombo_SelectionChanged,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The combo is hidden entirely when the row has no candidates.
        combo.Bind(Visual.IsVisibleProperty, new Binding("HasCandidates"));
        return combo;
    }

    // 下拉项：姓 名（公司）
    private static Control BuildCandidateItem()
    {
        // Renders LastName, a space, FirstName and then Company inside full-width brackets; when
        // Company is empty the brackets still show.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(BuildBoundText("LastName"));
        panel.Children.Add(new TextBlock { Text = " " });
        panel.Children.Add(BuildBoundText("FirstName"));
        panel.Children.Add(new TextBlock { Text = "（" });
        panel.Children.Add(BuildBoundText("Company"));
        panel.Children.Add(new TextBlock { Text = "）" });
        return panel;
    }

    private static TextBlock BuildBoundText(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    // 列表行的"新客户"勾选框（IsNewCustomer 双向绑定）
    private static Control BuildNewCustomerCheckBox()
    {
        var box = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Two-way like the selection box, so the user's choice is stored in IsNewCustomer on the
        // row item.
        box.Bind(ToggleButton.IsCheckedProperty, new Binding("IsNewCustomer") { Mode = BindingMode.TwoWay });
        return box;
    }

    private void CandidateCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selections that are not a CandidateCard, for example a cleared selection with a null
        // SelectedItem, are ignored; only the card's Index is passed on.
        if (VM != null && sender is ComboBox cb && cb.SelectedItem is CandidateCard card)
            VM.ActiveCardIndex = card.Index;
    }

    private async void PickFile_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not ImportWizardViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        // With no top level or storage provider the picker cannot open, so the handler returns
        // without doing anything.
        if (top?.StorageProvider is not { } sp) return;

        var opts = new FilePickerOpenOptions
        {
            Title = "选择导入素材",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("图片") { Patterns = new[] { "*.png","*.jpg","*.jpeg","*.bmp","*.gif","*.tif","*.tiff","*.webp" } },
                new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } },
                new FilePickerFileType("文本/聊天记录") { Patterns = new[] { "*.txt","*.md","*.csv" } },
                new FilePickerFileType("全部") { Patterns = new[] { "*.*" } },
            }
        };
        var files = await sp.OpenFilePickerAsync(opts);
        // A cancelled picker gives null or an empty list, and nothing is added.
        if (files is null || files.Count == 0) return;

        // Files without a local path are skipped, because AddOrReuseAsset receives a file-system
        // path.
        foreach (var f in files.Where(f => f.TryGetLocalPath() != null))
        {
            // ★ Local-first：素材库里已有的先短路复用，不覆盖（注入了 CustomerImportService 才有）
            var importService = AppServices.Services is { } s ? s.GetService<CustomerImportService>() : null;
            // The service is resolved for each file. When the container is missing or the service
            // is not registered, null is passed as the reuse argument. Every file is tagged as
            // AssetKind.ChatScreenshot, whatever its type.
            vm.AddOrReuseAsset(f.TryGetLocalPath()!, importService?.TryReuseAsset(AssetKind.ChatScreenshot));
        }
        // The rebuild runs once after all files are added, not once per file.
        await vm.RebuildAsync();
    }

    // ── 定稿（归档 + 刷新画像）────────────────────────────────────
    // 这个按钮在向导末尾（End 节点）、"一键发送到助手"正上方。
    // 用户看到保存按钮的位置 = 归档的归宿，不用在几个结果区之间猜。
    private async void FinalizeButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var vm = VM;
        if (vm is null) return;
        // Null when DataContext is not a CustomerDetailViewModel, which sends the handler down the
        // assistant-only branch below.
        var customerId = DetailVM?.CustomerIdForEnrichment;

        // 没有客户上下文：单独打开的向导，只能把结果拎到主界面
        if (customerId is null)
        {
            vm.ApplyToPrimaryAssistant();
            return;
        }

        // 把「归档 → 刷新画像 → 关闭向导」做成一个顺序异步动作，把 busy 状态和结果文字都回灌给向导
        Func<System.Threading.Tasks.Task<bool>> finalizeAndRefresh = async () =>
        {
            // 要归档的 Session 集合：优先当前提取结果绑定的 SessionId（按截图分组时就是主 Session），
            // 旧式单一 Session 保斥作回退，其它从旧 Session 移出来的增量截图也复出上。
            var sidSet = new List<int>();
            // Order is kept and duplicates are dropped. For example, extraction session ids 3, 3,
            // 5 and continuation ids 5, 7 give [3, 5, 7]. ImportSessionId is used only when there
            // are no extractions at all.
            if (vm.CurrentExtractions is { Count: > 0 })
            {
                foreach (var r in vm.CurrentExtractions)
                    if (r.SessionId is int sid && !sidSet.Contains(sid)) sidSet.Add(sid);
            }
            else if (vm.ImportSessionId is int single)
            {
                sidSet.Add(single);
            }
            foreach (var s in vm.RecentContinuationSessionIds)
                if (!sidSet.Contains(s)) sidSet.Add(s);

            // ★ 退出向导前，尽可能把画像刷新成功：
            //   ① 当前会话已归档且质量合格 → 直接用;
            //   ② 否则从所有合格的 Session 合并出画像;
            //   ③ 都不行也不阻断归档，沿用客户卡上一版画像。
            string? savedSnapshot = await ImportArchiveFlow.ArchiveCurrentSessionAsync(vm);
            // Stays false when neither a snapshot nor a merge is available; the archive call above
            // has still run in that case.
            bool profileRefreshed = false;

            // ① 当前会话已归档且质量合格 → 直接用
            if (!string.IsNullOrWhiteSpace(savedSnapshot))
            {
                // A non-blank snapshot is used directly, and the session merge below is skipped.
                DetailVM?.RefreshEnrichmentFromExtraction(savedSnapshot);
                profileRefreshed = true;
            }
            // ② 否则从本次会话集合里找质量合格的，解析后合并
            else if (sidSet.Count > 0)
            {
                // Reached only when archiving returned a null or blank snapshot; a null merge
                // leaves the profile flag false.
                var merged = ImportArchiveFlow.MergeExtractionsFromSessions(sidSet);
                if (merged is not null)
                {
                    // 聚合结果回灌到向导（可视化 / 文字一起刷新且持久化）。
                    await ImportArchiveFlow.FinalizeMergedSessionsAsync(vm, merged, sidSet);
                    DetailVM?.RefreshEnrichmentFromExtraction(merged.Extraction);
                    profileRefreshed = true;
                }
            }

            // The flag is returned to ImportFinalizeRunner, which owns the busy state and the
            // closing of the wizard.
            return profileRefreshed;
        };

        // customerId cannot be null here because the null case returned above.
        await ImportFinalizeRunner.FinalizeAsync(vm, vm, finalizeAndRefresh, customerId.Value);
    }

    // ── 结果可视化：轻量「写回确认」 ─────────────────────────────
    // 直接打开当前客户（HostDetailViewModel 气泡导航会把 DataContext 设为 CustomerDetailViewModel）；
    // 单独打开的向导没有客户上下文，就只能把结果拎到助手做。

    private void ApplyToDraft_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (VM is null) return;
        // ★ 送入时同时回灌会话轨迹（追问链）：让「发给助手继续追问」在视图关闭后也有意义
        if (VM.ImportSessionId.HasValue
            || VM.RecentContinuationSessionIds.Count > 0
            || VM.CurrentExtractions is { Count: > 0 })
        {
            // The three session values are restored together, and only when at least one of them
            // exists, so the trail survives after this view closes.
            VM.RestoreSession(VM.ImportSessionId, VM.RecentContinuationSessionIds, VM.CurrentExtractions);
        }
        VM.ApplyToPrimaryAssistant();
    }

    // ── 确认草稿（分步向导）──────────────────────────────────
    // 第1步：分步解析 → 逐张静默入库（RunFromResultViewAsync）只经 IDraftStore 暂存候选草稿。
    // 第2步：打开 ImportDraftDialog 让用户逐卡确认(改值/保留不覆盖/确认或跳过)并写回画像；
    // 成功后刷新画像、分组视图并关闭向导。
    private async void ConfirmDraft_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var vm = VM;
        if (vm is null) return;
        // May be null. Unlike the finalize button, this path does not stop here, and the runner
        // receives 0 in its place.
        var customerId = DetailVM?.CustomerIdForEnrichment;

        Func<Task<bool>> finalizeAndRefresh = async () =>
        {
            var services = AppServices.Services;
            var dialogService = services?.GetService<IDialogService>();
            // Both the service container and the dialog service are needed to show the
            // confirmation dialog; the false flag marks the trace line as a failure.
            if (services is null || dialogService is null)
            {
                vm.AppendTrace("系统暂时不可用；请先保存结果，稍后重新打开确认窗口。", false);
                return false;
            }

            // Drafts are built from the current extractions, so an empty set stops the flow before
            // any work starts.
            if (vm.CurrentExtractions is null || vm.CurrentExtractions.Count == 0)
            {
                vm.AppendTrace("请先生成草稿，再打开确认窗口。", false);
                return false;
            }

            // 待 dialog 关闭并写回成功后执行：归档当前会话 + 刷新画像（复用 FinalizeButton_Click 同款逻辑）
            Func<Task<bool>> onCompleted = async () =>
            {
                // Same session gathering and refresh order as in FinalizeButton_Click, but it runs
                // only after the dialog has written back.
                var sidSet = new List<int>();
                if (vm.CurrentExtractions is { Count: > 0 })
                {
                    foreach (var r in vm.CurrentExtractions)
                        if (r.SessionId is int sid && !sidSet.Contains(sid)) sidSet.Add(sid);
                }
                else if (vm.ImportSessionId is int single)
                {
                    sidSet.Add(single);
                }
                foreach (var s in vm.RecentContinuationSessionIds)
                    if (!sidSet.Contains(s)) sidSet.Add(s);

                string? savedSnapshot = await ImportArchiveFlow.ArchiveCurrentSessionAsync(vm);
                bool profileRefreshed = false;

                if (!string.IsNullOrWhiteSpace(savedSnapshot))
                {
                    DetailVM?.RefreshEnrichmentFromExtraction(savedSnapshot);
                    profileRefreshed = true;
                }
                else if (sidSet.Count > 0)
                {
                    var merged = ImportArchiveFlow.MergeExtractionsFromSessions(sidSet);
                    if (merged is not null)
                    {
                        await ImportArchiveFlow.FinalizeMergedSessionsAsync(vm, merged, sidSet);
                        DetailVM?.RefreshEnrichmentFromExtraction(merged.Extraction);
                        profileRefreshed = true;
                    }
                }

                return profileRefreshed;
            };

            // Default failure text, which each failing step below replaces with a more specific
            // message.
            string persistenceFailure = "系统暂时不可用；当前结果暂时没有保存成功，请稍后再试。";
            // Set when the local function runs; if the work loop never calls it, the value stays
            // null and the check after the loop treats that as failure.
            ImportProcessingStep? progressAnchor = null;

            async Task<bool> BuildDraftsAndOpenDialogAsync(IProgress<ImportJobProgress>? reporter)
            {
                progressAnchor = vm.ActiveProcessingStep;
                // Progress moves from the starting 0.48 to 0.82 here and to 0.94 before the dialog
                // opens.
                reporter?.Report(new ImportJobProgress(0.82, "正在整理候选项"));

                // 1) 分步解析 → 逐张静默入库（只写 InferredAttributes；高置信直接 Confirmed 并写画像，
                //    IsEnrichmentProposal:false 闭合回归①的 _pendingElevationProposal 分支）
                bool stepsOk;
                try
                {
                    // Drafts are saved with the Draft persistence source and no source item ids,
                    // and the aggregation callback does nothing.
                    stepsOk = await vm.RunFromResultViewAsync(
                        customerId,
                        sourceItemIds: null,
                        saveSource: ImportPersistenceSource.Draft,
                        onAggregated: _ => Task.CompletedTask);
                }
                catch (Exception ex)
                {
                    // The exception is appended to ai-crm-diag.log in the temp folder and becomes
                    // a false result with an unreadable-material message, so the shared failure
                    // branch below reports it.
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ai-crm-diag.log"),
                        $"[ConfirmDraft] RunFromResultViewAsync threw: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}{Environment.NewLine}");
                    stepsOk = false;
                    persistenceFailure = "无法生成待确认草稿；请检查当前材料是否可读取后重新生成。";
                }
                if (!stepsOk)
                {
                    vm.AppendTrace(persistenceFailure, false);
                    vm.FailActiveProcessing(progressAnchor, "待确认草稿生成失败");
                    return false;
                }
                reporter?.Report(new ImportJobProgress(0.94, "正在打开确认窗口"));

                // 2) 静默入库后({Session}) CurrentExtractions 仍持有完整 Extractions，
                //    currentBySession 非空 → 聚合被跳过 → CurrentExtractions 保留全部自动断言（含高置信 Confirmed）。
                // 3) 是否有可送入确认的候选由 BuildDialogCandidates().Count > 0 承载（非阻断写画像，
                //    已高置信 Confirmed 的不会被重复送入；本判空保留作格式/无字段兜底）。
                List<ImportDialogCandidateGroup> drafts;
                try
                {
                    // The candidate count decides whether the dialog opens; a throw here is logged
                    // together with any inner exception and ends the flow.
                    drafts = vm.BuildDialogCandidates();
                }
                catch (Exception ex)
                {
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ai-crm-diag.log"),
                        $"[ConfirmDraft] BuildDialogCandidates threw: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{(ex.InnerException is null ? "" : $"  inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}{Environment.NewLine}{ex.InnerException.StackTrace}{Environment.NewLine}")}");
                    persistenceFailure = "系统暂时不可用；待确认草稿未能整理，请重新解析后再试。";
                    vm.AppendTrace(persistenceFailure, false);
                    vm.FailActiveProcessing(progressAnchor, "待确认草稿生成失败");
                    return false;
                }

                // Diagnostic line written after both steps succeed; -1 stands for a null
                // CurrentExtractions.
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ai-crm-diag.log"),
                    $"[ConfirmDraft] after RunFromResultViewAsync(stepsOk={stepsOk}): CurrentExtractions.Count={vm.CurrentExtractions?.Count ?? -1}, BuildDialogCandidates().Count={drafts.Count}, ImportSessionId={vm.ImportSessionId}{Environment.NewLine}");

                // Zero candidates is treated as a failure, so the dialog is never opened empty.
                if (drafts.Count == 0)
                {
                    persistenceFailure = "未获得可确认的候选；请先确认材料中有联系方式、网站等问题链接。";
                    vm.AppendTrace(persistenceFailure, false);
                    vm.FailActiveProcessing(progressAnchor, "待确认草稿生成失败");
                    return false;
                }

                return true;
            }

            var progress = new ImportJobProgress(0.48, "正在整理可定位候选");
            // The loop runs the local function under the progress display; its message counts the
            // current extractions.
            var openedDialog = await ImportWorkLoop.RunWithProgressAsync(
                vm,
                $"为 {vm.CurrentExtractions?.Count ?? 0} 张截图查找问题链接。",
                BuildDraftsAndOpenDialogAsync,
                progress);
            // Both a false result and a never-set anchor stop the flow before the dialog is shown.
            if (!openedDialog || progressAnchor is null) return false;

            // The batch numbers come from the processing step captured as the anchor.
            vm.AppendTrace($"正在打开确认窗口（第 {progressAnchor.CurrentBatch} / {progressAnchor.TotalBatches} 批）。", true);
            // Shows the dialog; onCompleted then archives and refreshes the profile once the
            // user's confirmations are written back.
            return await ImportBatchDialogCoordinator.ShowAndFinalizeAsync(
                vm, dialogService, finalizeAndRefresh, onCompleted: onCompleted);
        };

        // A missing customer id reaches the runner as 0.
        await ImportFinalizeRunner.FinalizeAsync(vm, vm, finalizeAndRefresh, customerId ?? 0);
    }
}
