/*
 * The search sidebar of the main form: it builds the query box, option chips, scope chips and an
 * owner-drawn result list, then wires their keys and clicks. A query runs only on Return or on an
 * option or scope change. RunSearch bumps _searchRun, opens a new search in the shared _search
 * state and matches sheet labels and bookmarks locally. It then asks the page script to search
 * either the open file or, through the set queue, the whole set. Result and progress messages feed
 * _search, and ShowSearchResults rebuilds the list from it. SealRunAsync separately seals a set of
 * files with a batch script, signing with a temporary signer when an identity is given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin
{
    // The search sidebar and results, plus sealing a set of files.
    partial class MainForm
    {
        /// <summary>
        /// Seals every file in files through the page's batch runner, with arguments from
        /// SealPage.SetArgs, and saves only the files that changed. It then logs telemetry, runs
        /// AfterSetRunAsync and shows the report built by SealPage.SetReport.
        /// </summary>
        async Task SealRunAsync(SealPreset preset, JsonObject resolved, SealSheets sheets,
            SigningIdentity? identity, IReadOnlyList<JsonObject> files, string? verificationUrl, string where,
            SealSetChoices choices)
        {
            // With no open document there is no viewer base to build, so nothing runs.
            if (_docId == null) return;
            string viewerBase = DocumentBase + _docId;
            // Sign options exist only when an identity is given; with null they stay null and the
            // files are sealed unsigned.
            var signOptions = identity is { } ? preset.SignOptions(identity.Name, viewerBase) : null;
            var setArgs = SealPage.SetArgs(resolved, sheets, signOptions, verificationUrl,
                preset.VerificationInfo(identity?.Name));
            SetRun? run;
            try
            {
                // _signer holds the certificate only for the length of this run; the finally
                // resets it to null whether the script succeeds or throws.
                if (identity is { })
                    _signer = data => DigitalSign.CreateCms(data, identity!.Certificate);
                // The script asks for a verification record only when args carry one and no result
                // reports cancelled; an exception there is turned into an object with an error
                // string instead of failing the run.
                run = await RunSetOpAsync(SetOp.Seal,
                    "const results = JSON.parse(await window.allelin.batch.runAll(files, 'seal', args.op, { save: 'changed' }));\n" +
                    "let verification = null;\n" +
                    "if (args.verification && !results.some(function (r) { return r.cancelled; })) {\n" +
                    "  try { verification = await window.allelin.batch.sealVerification(Object.assign({}, args.verification, { results: results })); }\n" +
                    "  catch (e) { verification = { error: String(e && e.message || e) }; }\n" +
                    "}\n" +
                    "return JSON.stringify({ results: results, verification: verification });",
                    files, setArgs);
            }
            finally { _signer = null; }
            // A null run, or one that ReportSetFailure reports as failed, stops before telemetry
            // and the report.
            if (run == null || ReportSetFailure(SetOp.Seal, run)) return;
            // The files count includes only results marked Ok, so three sealed and one failed
            // gives 3.
            Telemetry.Capture("seal_set_applied", new Dictionary<string, object?>
            {
                ["scope"] = "set",
                ["files"] = run.Results.Count(r => r.Ok),
                ["signed"] = identity is { },
                ["verification"] = choices.Verification,
            });
            // The after-run step is awaited before the report is shown.
            await AfterSetRunAsync(run);
            var (outcome, detail) = SealPage.SetReport(run.Results, run.Extra, identity?.Name, where);
            ShowSetReport(outcome, detail, error: false);
        }

        /// <summary>
        /// Set scope needs all three: a set folder, at least one set file, and the list in Set
        /// scope. A set folder with zero files still gives File.
        /// </summary>
        SearchScope SearchScopeNow =>
            _setFolder != null && _setFiles.Count > 0 && _listScope == ListScope.Set
                ? SearchScope.Set : SearchScope.File;

        /// <summary>
        /// Lays out the sidebar once. The local dp converts logical pixels to device units so every
        /// size follows the DPI, e.g. dp(28) becomes 42 at 150% scaling.
        /// </summary>
        void BuildSearch()
        {
            int dp(int v) => LogicalToDeviceUnits(v);
            // The small font is 1.5 points under the list font but never below 7, so a 9pt list
            // gives 7.5pt and an 8pt list gives 7pt.
            _searchBold = new Font(_searchResults.Font, FontStyle.Bold);
            _searchSmall = new Font(_searchResults.Font.FontFamily, Math.Max(7f, _searchResults.Font.Size - 1.5f));
            _searchCountFont = new Font("Consolas", 8f);
            // The form owns these fonts and the tooltip and releases them when it is disposed.
            Disposed += (_, _) =>
            {
                _searchBold.Dispose(); _searchSmall.Dispose(); _searchCountFont.Dispose();
                _searchTips.Dispose();
            };
            _searchBox.Dock = DockStyle.Fill;
            _searchCount.Width = dp(58);
            _searchCount.Font = _searchCountFont;
            _searchCount.Tag = Chrome.CaptionTag;
            _searchCount.AccessibleRole = AccessibleRole.StaticText;

            _searchField.Padding = new Padding(dp(6), dp(4), dp(4), dp(2));
            _searchField.Controls.Add(_searchBox);
            _searchField.Controls.Add(_searchCount);
            _searchField.Height = _searchBox.PreferredHeight + dp(8);
            _caseChip = new SearchChip("Aa", false, AccessibleRole.CheckButton, "Match Case", "Match Case");
            _wordChip = new SearchChip("W", false, AccessibleRole.CheckButton, "Whole Word", "Whole Word");
            _regexChip = new SearchChip(".*", false, AccessibleRole.CheckButton, "Regular Expression", "Regular Expression");
            _markupsChip = new SearchChip("", true, AccessibleRole.CheckButton, "Search Markups",
                "Search Markups (subjects, comments, replies, columns, stamps)");
            var optionFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Left, AutoSize = true, WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight, Margin = Padding.Empty,
            };
            foreach (var chip in new[] { _caseChip, _wordChip, _regexChip, _markupsChip })
            {
                chip.Size = new Size(dp(28), dp(22));
                chip.Margin = new Padding(0, 0, dp(2), 0);
                // Every option chip reports through SearchToggled, which rebuilds the options from
                // all four chips at once.
                chip.Activated += (_, _) => SearchToggled();
                optionFlow.Controls.Add(chip);
                // The markups chip gets the longer tooltip naming what it covers; the other chips
                // show their accessible name.
                _searchTips.SetToolTip(chip, chip.AccessibleName == "Search Markups"
                    ? "Search Markups (subjects, comments, replies, columns, stamps)"
                    : chip.AccessibleName);
            }
            _replaceButton.AccessibleName = "Replace in markups";
            // The replace task is started without being awaited.
            _replaceButton.Click += (_, _) => ReplaceInMarkupsAsync();
            _searchOptionsBar.Padding = new Padding(dp(6), dp(2), dp(6), dp(2));
            _searchOptionsBar.Controls.Add(optionFlow);
            _searchOptionsBar.Controls.Add(_replaceButton);
            _searchOptionsBar.Height = dp(30);

            _thisFileChip = new SearchChip("This File", false, AccessibleRole.RadioButton,
                "This File", "List the open file's markups, or every file of the set's") { Dock = DockStyle.Fill };
            _wholeSetChip = new SearchChip("Whole Set", false, AccessibleRole.RadioButton,
                "Whole Set", "List the open file's markups, or every file of the set's") { Dock = DockStyle.Fill };
            // The scope chips act as a radio pair; SearchScopeChosen decides whether the choice is
            // allowed.
            _thisFileChip.Activated += (_, _) => SearchScopeChosen(SearchScope.File);
            _wholeSetChip.Activated += (_, _) => SearchScopeChosen(SearchScope.Set);
            var scopeRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty,
            };
            // Two 50% columns split the row's width equally between the chips.
            scopeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            scopeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            scopeRow.Controls.Add(_thisFileChip, 0, 0);
            scopeRow.Controls.Add(_wholeSetChip, 1, 0);
            scopeRow.AccessibleName = "Search scope";
            _searchScopeBar.Padding = new Padding(dp(6), dp(0), dp(6), dp(4));
            _searchScopeBar.Controls.Add(scopeRow);
            _searchScopeBar.Height = dp(28);
            _searchTips.SetToolTip(_thisFileChip, "List the open file's markups, or every file of the set's");
            _searchTips.SetToolTip(_wholeSetChip, "List the open file's markups, or every file of the set's");

            _searchStatus.Height = dp(22);
            _searchStatus.Tag = Chrome.MutedTag;
            _searchStatus.Padding = new Padding(dp(8), 0, 0, 0);
            _searchResults.DrawMode = DrawMode.OwnerDrawVariable;
            _searchResults.SelectionMode = SelectionMode.One;
            _searchResults.MeasureItem += MeasureSearchItem;
            _searchResults.DrawItem += DrawSearchItem;

            // Order matters for docking: WinForms docks the last-added control first, so the query
            // field ends up outermost and the results list is laid out last.
            _searchPage.Controls.Add(_searchResults);
            _searchPage.Controls.Add(_searchStatus);
            _searchPage.Controls.Add(_searchScopeBar);
            _searchPage.Controls.Add(_searchOptionsBar);
            BuildVisualSearch();
            _searchPage.Controls.Add(_visualBar);
            _searchPage.Controls.Add(_searchModeBar);
            _searchPage.Controls.Add(_searchField);
            _searchBox.TextChanged += (_, _) =>
            {
                // Clearing the box is a cancel; a new query waits for Return,
                // so typing never starts a scan on its own.
                if (_searchBox.Text.Trim().Length == 0 && (_search.Shown || _searchedText.Length > 0))
                    ClearSearch();
            };
            _searchBox.KeyDown += SearchBoxKeyDown;
            // A click below the last row gives -1 from IndexFromPoint and is ignored.
            _searchResults.MouseClick += (_, e) =>
            {
                int row = _searchResults.IndexFromPoint(e.Location);
                if (row >= 0 && row < _searchItems.Count) ActivateSearchItem(row);
            };
            _searchResults.KeyDown += (_, e) =>
            {
                // Enter opens the selected row. Escape empties the box, clears the search and
                // returns focus to the box.
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    ActivateSearchItem(_searchResults.SelectedIndex);
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    _searchBox.Clear();
                    ClearSearch();
                    _searchBox.Focus();
                }
                else
                {
                    // _searchKeyMove is true only while a navigation key is held; KeyUp resets it.
                    _searchKeyMove = e.KeyCode is Keys.Up or Keys.Down
                        or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End;
                }
            };
            _searchResults.KeyUp += (_, _) => _searchKeyMove = false;
            _searchResults.SelectedIndexChanged += SearchRowChanged;
            // The redaction menu, saved options and command states are applied last, after every
            // control exists.
            BuildSearchRedactionMenu();
            ApplySearchOptions();
            UpdateSearchCommands();
        }

        void ApplySearchOptions()
        {
            _caseChip.Checked = _searchOptions.MatchCase;
            _wordChip.Checked = _searchOptions.WholeWord;
            _regexChip.Checked = _searchOptions.Regex;
            _markupsChip.Checked = _searchOptions.Markups;
        }

        // The same commands as the box's buttons, so the menu and the
        // keyboard reach them when the box is hidden.
        void AddSearchMenuItems(ToolStripMenuItem edit)
        {
            // Ctrl+G steps forward and Shift+Ctrl+G steps back, the same as F3 and Shift+F3.
            _findNextItem = this.Doc(Item("Find &Next", Keys.Control | Keys.G,
                (_, _) => FindStep(1)));
            _findPreviousItem = this.Doc(Item("Find &Previous", Keys.Shift | Keys.Control | Keys.G,
                (_, _) => FindStep(-1)));
            _replaceMenuItem = Item("&Replace…", Keys.None,
                (_, _) => ReplaceInMarkupsAsync());
            edit.DropDownItems.Add(_findNextItem);
            edit.DropDownItems.Add(_findPreviousItem);
            edit.DropDownItems.Add(_replaceMenuItem);
        }

        // Handled on the main form because F3 and Shift+F3 must work
        // while the page, not the box, has focus.
        bool TrySearchKey(Keys keys)
        {
            // Any other key returns false so the caller handles it. F3 is consumed even when no
            // document is ready, but then it does nothing.
            if (keys != Keys.F3 && keys != (Keys.Shift | Keys.F3)) return false;
            if (!_ready || _docId == null) return true;
            FindStep(keys == Keys.F3 ? 1 : -1);
            return true;
        }

        // Replace needs a document in the embedded viewer and a licence.
        void UpdateSearchCommands()
        {
            // Until AddSearchMenuItems has run the menu item is null, so nothing is updated.
            if (_replaceMenuItem == null) return;
            bool embedded = _ready && _docId != null;
            bool pro = Edition.IsPro;
            // Replace needs both an embedded document and the pro edition; the button and the menu
            // item follow the same rule.
            _replaceMenuItem.Enabled = embedded && pro;
            _replaceMenuItem.ToolTipText = pro ? "" : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
            _replaceButton.Enabled = embedded && pro;
            string replaceTip = pro ? "Replace text in this file's markups (subjects, comments, replies)" : "Buy JalneTro to use this";
            _searchTips.SetToolTip(_replaceButton, replaceTip);
            // The options bar shows the purchase tooltip only when the edition isn't pro;
            // otherwise its tip is empty.
            _searchTips.SetToolTip(_searchOptionsBar, pro ? "" : replaceTip);
            SyncSearchScope();
        }

        // The scope bar appears when a set folder with files is open and
        // text search is the mode.
        void SyncSearchScope()
        {
            // Until the scope chips are built there is nothing to sync.
            if (_wholeSetChip == null) return;
            bool hasSet = _setFolder is { } && _setFiles.Count > 0;
            _searchScopeBar.Visible = hasSet && _searchMode != SearchMode.Visual;
            SyncVisualSearch();
            // With no set, This File stays checked whatever _listScope holds.
            _thisFileChip.Checked = _listScope == ListScope.File || !hasSet;
            _wholeSetChip.Checked = hasSet && _listScope == ListScope.Set;
            // The Whole Set chip's enabled state depends on the edition and readiness only;
            // without a set the whole bar is hidden anyway.
            _wholeSetChip.Enabled = Edition.IsPro && _ready;
            _searchTips.SetToolTip(_wholeSetChip, Edition.IsPro
                ? "List the open file's markups, or every file of the set's"
                : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.");
            _searchTips.SetToolTip(_searchScopeBar, Edition.IsPro ? "" : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.");
        }

        // Toggling an option is saved and reruns a shown search.
        void SearchToggled()
        {
            // The options are rebuilt from all four chips and saved to settings before any rerun.
            _searchOptions = new SearchOptions(_caseChip.Checked, _wordChip.Checked,
                _regexChip.Checked, _markupsChip.Checked);
            AppSettings.SearchToggles = _searchOptions.ToSetting();
            // A toggle with no search shown only changes the saved options.
            if (_search.Shown) RunSearch();
        }

        // A chosen scope reruns a shown search and switches the list to match.
        void SearchScopeChosen(SearchScope scope)
        {
            // A refused Set choice resyncs the chips, which puts the check back on the current
            // scope.
            if (scope == SearchScope.Set && (_setFolder == null || !Edition.IsPro || !_ready))
                { SyncSearchScope(); return; }
            if (_search.Shown) RunSearch(scope);
            // The list scope switch is started without being awaited.
            _ = SetListScopeAsync(scope == SearchScope.Set ? ListScope.Set : ListScope.File);
        }

        // Return steps through the listed hits, or searches when the query
        // has changed. In visual mode it steps through the marked hits, or
        // picks a symbol when there are none.
        void SearchReturnPressed()
        {
            string query = _searchBox.Text.Trim();
            if (_searchMode == SearchMode.Visual)
            {
                // In visual mode, Return steps to the next marked hit only when the shown search
                // is visual, has no error and has hits; otherwise it starts a symbol pick.
                if (_search.IsVisual && _search.Error.Length == 0 && _search.Hits.Count > 0
                    && _search.Step(1) is { } marked)
                {
                    JumpToHit(marked); return;
                }
                PickSymbolAsync();
                return;
            }
            if (query.Length == 0) return;
            // A non-null index means the shown search still answers this query, these options and
            // this scope, so Return steps to it; null runs a new search.
            var jump = _search.ReturnTarget(query, _searchOptions, SearchScopeNow);
            if (jump is { } index) JumpToHit(index);
            else RunSearch();
        }

        // Only an explicit action runs a search, never a keystroke.
        void RunSearch(SearchScope? want = null)
        {
            string query = _searchBox.Text.Trim();
            // An empty query clears the search, and ClearSearch then resets _searchedText to empty
            // again.
            _searchedText = query;
            if (query.Length == 0) { ClearSearch(); return; }
            var scope = want ?? SearchScopeNow;
            // A request for Set scope falls back to File whenever CanSearchSet is false.
            if (scope == SearchScope.Set && !CanSearchSet) scope = SearchScope.File;
            if (_setSearchRunning && _ready)
                Call("cancelSearch");
            // This silences updates from any running scan.
            _searchRun++;
            // Begin must come before FindInModel, which reads the new scope and _searchedText.
            _search.Begin(query, _searchOptions, scope);
            FindInModel();
            // Without a ready document or a page search function, the search finishes with no
            // error, so only the sheet and bookmark hits are listed.
            if (!_ready || _docId == null || !HasPageFunction("search"))
            {
                _search.Finish(null);
                ShowSearchResults();
                return;
            }
            // A set search carries its run number so a later run can discard its outcome; a file
            // search also passes the current search mode in its options JSON.
            if (scope == SearchScope.Set) _ = RunSetSearchAsync(query, _searchRun);
            else Call("search", query, _searchOptions.ToJson(_searchMode));
            ShowSearchResults();
        }

        /// <summary>
        /// Set search needs the edition rule to allow it, a ready page, a set folder with files,
        /// and a searchSet function in the page.
        /// </summary>
        bool CanSearchSet => EditionRules.Allowed(EditionFeature.WholeSetSearch, Edition.IsPro) && _ready
            && _setFolder is { } && _setFiles.Count > 0 && HasPageFunction("searchSet");

        // A later search bumps _searchRun, so this run's outcome is dropped.
        async Task RunSetSearchAsync(string query, int run)
        {
            _setSearchRunning = true;
            // The options are captured here, so a toggle made while the scan waits in the queue
            // doesn't change this scan's request.
            var options = _searchOptions;
            try
            {
                await InSetQueueAsync(async () =>
                {
                    // The query is embedded through QueryLiteral; the 0 returned from the queued
                    // work carries no meaning here.
                    await ExecAsync("searchSet(" + SearchScripts.QueryLiteral(query) + "," + options.ToJson() + ")");
                    return 0;
                });
            }
            catch (Exception ex) when (ex is not ObjectDisposedException)
            {
                if (!IsDisposed && run == _searchRun)
                {
                    _search.Finish(ex.Message);
                    ShowSearchResults();
                }
            }
            finally
            {
                // Only the current run clears the flag. If run 4 ends after run 5 has started, the
                // flag keeps the value run 5 set.
                if (run == _searchRun) _setSearchRunning = false;
            }
        }

        void ClearSearch()
        {
            if (_setSearchRunning && _ready)
                Call("cancelSearch");
            _setSearchRunning = false;
            // Bumping the run number makes any scan still in flight drop its outcome.
            _searchRun++;
            _searchedText = "";
            bool had = _search.Shown;
            _search.Clear();
            _modelHits = new List<SearchListItem>();
            // The page is told to clear only when a search was shown before this call.
            if (had && _ready && HasPageFunction("clearSearch"))
                Call("clearSearch");
            ShowSearchResults();
        }

        // A shown set search is kept when a file of the set loads.
        void RerunSearchAfterLoad()
        {
            // A shown set search is kept. Otherwise a non-empty box reruns the search with the
            // current scope.
            if (_search.Shown && _search.Scope == SearchScope.Set && _setFolder is { }) return;
            if (_searchBox.Text.Trim().Length > 0) RunSearch();
        }

        // A shown set search outlives the document change; anything else is reset.
        void ResetSearchForNewDocument()
        {
            if (_search.Shown && _search.Scope == SearchScope.Set && _setFolder is { }) return;
            _search.Clear();
            _modelHits = new List<SearchListItem>();
            _searchedText = "";
        }

        void ResetSearchForNewPage() => _searchIndexes.Clear();

        /// <summary>
        /// Once a file with a noted index is saved, its note is dropped here and the page is told
        /// to forget it too; that script isn't awaited.
        /// </summary>
        void NoteSearchFileSaved(string key)
        {
            if (!_searchIndexes.Has(key)) return;
            _searchIndexes.Forget(key);
            ExecAsync(SearchScripts.ForgetScript(key));
        }

        void OnSearchResults(SearchBatch batch)
        {
            // Accept decides whether the batch belongs to the current search. The key falls back
            // from OpenKey to the path to an empty string.
            if (_search.Accept(batch, OpenKey ?? _path ?? "", Path.GetFileName(_path ?? "")))
                ShowSearchResults();
        }

        // Progress only updates the status line, not the result list.
        void OnSearchProgress(SearchProgressMessage progress)
        {
            if (_search.Accept(progress)) UpdateSearchStatus();
        }

        void OnSearchIndex(SearchIndexMessage message)
        {
            // Invalid index messages are ignored entirely.
            if (!message.Valid) return;
            _searchIndexes.Note(message.Key, message.Stamp);
            string key = message.Key, stamp = message.Stamp, index = message.Index;
            // Each write is chained after the previous one, so cache writes run one at a time on
            // the thread pool in arrival order. A faulted write doesn't stop the next.
            _searchIndexWrites = _searchIndexWrites.ContinueWith(
                _ => TextIndexCache.Write(key, stamp, index), TaskScheduler.Default);
        }

        // Model hits cost nothing to refresh on every change; file results
        // do, so they are only recomputed when a search runs.
        void RefreshModelSearch()
        {
            if (_searchedText.Length == 0 || !_search.Shown) return;
            FindInModel();
            ShowSearchResults();
        }

        // Sheet labels and bookmarks are in memory, so they are matched here:
        // every word of the query must appear, ignoring case.
        void FindInModel()
        {
            _modelHits = new List<SearchListItem>();
            // A null separator splits on whitespace, so "level 2" gives two words: "Level 2 Plan"
            // matches and "Level 1" does not.
            string[] words = _searchedText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            bool Matches(string field) => words.All(
                w => field.Contains(w, StringComparison.CurrentCultureIgnoreCase));
            // Set scope lists no sheet or bookmark hits; those belong only to the open file.
            if (words.Length == 0 || _search.Scope == SearchScope.Set) return;
            for (int i = 0; i < SheetCount; i++)
                if (Matches(_model!.LabelFor(i)))
                    _modelHits.Add(new SearchListItem
                    {
                        Kind = SearchItemKind.ModelHit, Title = "Sheet " + _model.LabelFor(i), Page = i,
                    });
            // Bookmarks without a page number are skipped.
            foreach (var b in _bookmarks)
                if (b.Page is int p && Matches(b.Title))
                    _modelHits.Add(new SearchListItem
                    {
                        Kind = SearchItemKind.ModelHit,
                        Title = "Bookmark " + b.Title + " · " + _model!.LabelFor(p), Page = p, Bookmark = b,
                    });
        }

        // The list holds sheet and bookmark hits, then the search's own rows:
        // file and sheet headers and a row per hit. The selection and scroll
        // position are kept across a refresh.
        void ShowSearchResults()
        {
            _searchItems.Clear();
            if (_search.Shown)
            {
                // The model section and its header appear only when at least one sheet or bookmark
                // matched.
                if (_modelHits.Count > 0)
                {
                    _searchItems.Add(new SearchListItem
                    {
                        Kind = SearchItemKind.ModelHeader, Title = "Sheets and bookmarks", Count = _modelHits.Count,
                    });
                    _searchItems.AddRange(_modelHits);
                }
                // Each row from _search becomes a file header, a sheet header or a hit; a hit row
                // refers to _search.Hits by index.
                foreach (var row in _search.Rows(OpenKey ?? _path))
                    _searchItems.Add(row.Kind switch
                    {
                        SearchRowKind.File => new SearchListItem
                        {
                            Kind = SearchItemKind.FileHeader, Title = row.Title, Count = row.Count, Open = row.Open,
                        },
                        SearchRowKind.Sheet => new SearchListItem
                        {
                            Kind = SearchItemKind.SheetHeader, Title = row.Title, Count = row.Count,
                        },
                        _ => new SearchListItem
                        {
                            Kind = SearchItemKind.Hit, Hit = _search.Hits[row.Hit], HitIndex = row.Hit,
                        },
                    });
            }
            // The scroll position is saved before the items are replaced, and _syncingSearchList
            // marks the selection changes below as made by code.
            int scroll = _searchResults.TopIndex;
            _syncingSearchList = true;
            _searchResults.BeginUpdate();
            try
            {
                _searchResults.Items.Clear();
                _searchResults.Items.AddRange(_searchItems.Cast<object>().ToArray());
                if (_search.Selected is { } selected)
                {
                    // The selected hit is mapped back to its row; if that hit isn't listed,
                    // nothing is selected.
                    int row = _searchItems.FindIndex(x => x.HitIndex == selected);
                    if (row >= 0) _searchResults.SelectedIndex = row;
                }
                // Scroll is restored only while that row still exists in the new list.
                if (scroll >= 0 && scroll < _searchItems.Count) _searchResults.TopIndex = scroll;
            }
            finally { _searchResults.EndUpdate(); _syncingSearchList = false; }
            _searchPreviousRow = _searchResults.SelectedIndex;
            UpdateSearchStatus();
        }

        void UpdateSearchStatus()
        {
            _searchCount.Text = _search.CountText;
            _searchStatus.Text = _search.Shown && !HasPageFunction("search")
                ? "Text search needs search() in the document layer, which this version doesn't have yet."
                : _search.StatusText;
            UpdateRedactionCommands();
        }

        /// <summary>
        /// Selects the row for a hit index while marking the change as made by code. It does
        /// nothing if the hit isn't listed.
        /// </summary>
        void SelectHitRow(int hit)
        {
            int row = _searchItems.FindIndex(x => x.HitIndex == hit);
            if (row < 0) return;
            _syncingSearchList = true;
            try
            {
                _searchResults.SelectedIndex = row;
                // When a header sits directly above the hit, scrolling keeps it in view. With a
                // hit at row 5, a header at row 4 and TopIndex 5, TopIndex becomes 4.
                if (row > 0 && !_searchItems[row - 1].Selectable)
                    _searchResults.TopIndex = Math.Min(_searchResults.TopIndex, row - 1);
            }
            finally { _syncingSearchList = false; }
            _searchPreviousRow = row;
        }

        // Return searches or steps, arrows move rows (skipping section
        // headers), Escape clears.
        void SearchBoxKeyDown(object? sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    e.SuppressKeyPress = e.Handled = true;
                    SearchReturnPressed();
                    break;
                case Keys.Down or Keys.Up:
                    // Arrows are taken from the box only when some row can be selected; otherwise
                    // the box handles them as usual.
                    if (_searchItems.Any(x => x.Selectable))
                    {
                        e.SuppressKeyPress = e.Handled = true;
                        MoveSearchSelection(e.KeyCode == Keys.Down ? 1 : -1);
                    }
                    break;
                // Escape is left alone when there is nothing to clear.
                case Keys.Escape when _search.Shown || _searchBox.Text.Length > 0:
                    e.SuppressKeyPress = e.Handled = true;
                    _searchBox.Clear();
                    ClearSearch();
                    break;
            }
        }

        /// <summary>
        /// Moves the selection among selectable rows and wraps at both ends. With selectable rows
        /// 1, 2, 4 and 5 and row 5 selected, Down gives (3+1)%4 = 0, i.e. row 1. Up from row 1
        /// gives ((0-1)%4+4)%4 = 3, i.e. row 5. The second modulo is needed because C# % keeps the
        /// sign of a negative dividend.
        /// </summary>
        void MoveSearchSelection(int delta)
        {
            var selectable = Enumerable.Range(0, _searchItems.Count)
                .Where(i => _searchItems[i].Selectable).ToList();
            if (selectable.Count == 0) return;
            int at = selectable.IndexOf(_searchResults.SelectedIndex);
            // With no selectable row currently selected, Down picks the first selectable row and
            // Up picks the last.
            int next = at < 0 ? (delta >= 0 ? 0 : selectable.Count - 1)
                : ((at + delta) % selectable.Count + selectable.Count) % selectable.Count;
            _searchResults.SelectedIndex = selectable[next];
        }
    }
}
