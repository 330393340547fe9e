/*
 * Provides the in-world message panels as a Unity component: a keyboard-driven composer that picks
 * a category, template, word, gesture and an optional second clause, and a reader that shows a
 * message's text and reputation and turns mouse clicks into votes. Awake loads the option lists
 * from MessageTemplates and builds one screen-space canvas holding a dim overlay, the create panel
 * and the read panel. It prefers Jotunn wood panels and falls back to plain images when GUIManager
 * is missing, returns no panel or throws. ShowCreateUI and ShowReadUI set one of two mode flags,
 * show the overlay, block game input and free the cursor; Update then routes key and mouse input
 * to the matching handler each frame. The composer keeps its choices as indices into the lists and
 * redraws labels and preview after each change, and confirming, cancelling or closing the reader
 * all end in HideAllUI followed by RelockCursor.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;

namespace VikingMessages
{
    /// <summary>
    /// UI system for creating and reading messages using Valheim's native UI components.
    /// Uses GUIManager.CreateWoodpanel, CreateText, etc. for authentic Valheim look.
    /// </summary>
    public class MessageUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake with no check for an existing instance, so if more than one MessageUI
        /// wakes, Instance refers to the last one.
        /// </summary>
        private static MessageUI _instance;
        public static MessageUI Instance => _instance;

        // UI State
        private bool _isCreatingMessage = false;
        /// <summary>
        /// Set by ShowReadUI and cleared by HideAllUI; Update only checks it when
        /// _isCreatingMessage is false, and IsUIOpen reports either flag.
        /// </summary>
        private bool _isReadingMessage = false;
        /// <summary>
        /// Where the message will go: stored by ShowCreateUI and handed unchanged to
        /// MessageManagerAlt.PlaceMessage in ConfirmMessage; cancelling simply drops them.
        /// </summary>
        private Vector3 _pendingPosition;
        private Quaternion _pendingRotation;
        /// <summary>
        /// Id of the message shown in the read panel; VoteOnCurrentMessage does nothing while it is
        /// null or empty, and CloseReadUI clears it.
        /// </summary>
        private string _currentMessageId;
        /// <summary>
        /// Set to INPUT_DELAY by ShowReadUI and counted down in HandleReadInput; while it is above
        /// zero the read panel ignores clicks and keys.
        /// </summary>
        private float _inputDelayTimer = 0f;
        /// <summary>
        /// Seconds the read panel waits before accepting input, so a press in the first 0.3 seconds
        /// after opening is neither a vote nor a close.
        /// </summary>
        private const float INPUT_DELAY = 0.3f;

        // UI Element references
        private GameObject _createPanel;
        private GameObject _readPanel;
        /// <summary>
        /// Half-transparent black image spanning the screen behind both panels; it is created
        /// active and is only hidden once Awake calls HideAllUI.
        /// </summary>
        private GameObject _backgroundOverlay;
        private Canvas _canvas;

        // Current selections
        private int _categoryIndex = 0;
        /// <summary>
        /// The composer indices point into the lists below; ShowCreateUI sets them back to zero and
        /// ChangeOption moves them through WrapIndex, so they stay inside their list, or at zero
        /// when it is empty.
        /// </summary>
        private int _templateIndex = 0;
        private int _wordCategoryIndex = 0;
        private int _wordIndex = 0;
        private int _emoteIndex = 0;
        /// <summary>
        /// Selected composer row, used as the switch key in ChangeOption and as the index into
        /// _rowBackgrounds that UpdateRowHighlights paints; ranges 0 to 5, or 0 to 8 while
        /// prolonging.
        /// </summary>
        private int _currentRow = 0;

        // Prolong (double message) state
        private bool _isProlonging = false;
        /// <summary>
        /// The second clause is read by UpdatePreview and ConfirmMessage only while _isProlonging
        /// is true; these indices keep their values when prolong is switched off and on again, and
        /// only ShowCreateUI resets them.
        /// </summary>
        private int _conjunctionIndex = 0;
        private int _secondCategoryIndex = 0;
        private int _secondTemplateIndex = 0;
        /// <summary>
        /// Templates of the category at _secondCategoryIndex, kept apart from _templates so the two
        /// clauses can come from different categories.
        /// </summary>
        private List<string> _secondTemplates;

        // Available options
        private List<string> _categories;
        /// <summary>
        /// Templates and words of the selected category and word type; they are replaced whenever
        /// the category or word type changes, and _templateIndex or _wordIndex is reset with them.
        /// </summary>
        private List<string> _templates;
        private List<string> _wordCategories;
        private List<string> _words;
        private List<string> _emotes;

        /// <summary>
        /// Joining phrases for a prolonged message, placed at the start of its second line; there
        /// are nine, and the last is a bare comma, which is also the default when _conjunctionIndex
        /// is out of range.
        /// </summary>
        private static readonly List<string> Conjunctions = new List<string>
        {
            "and then,",
            "or,",
            "but,",
            "therefore,",
            "in short,",
            "by the way,",
            "so to speak,",
            "all the more,",
            ","
        };

        // Valheim-style colors
        private static readonly Color PanelColor = new Color(0.15f, 0.12f, 0.08f, 0.95f);
        /// <summary>
        /// PanelColor, BorderColor, TextColor and HighlightColor colour the fallback panels; the
        /// wood-panel layout takes its fonts and orange from GUIManager instead.
        /// </summary>
        private static readonly Color BorderColor = new Color(0.55f, 0.45f, 0.3f, 1f);
        private static readonly Color TextColor = new Color(0.95f, 0.9f, 0.8f, 1f);
        private static readonly Color HighlightColor = new Color(0.8f, 0.65f, 0.35f, 1f);
        /// <summary>
        /// Row backgrounds in both layouts end up in these two colours, because UpdateRowHighlights
        /// repaints every row from them.
        /// </summary>
        private static readonly Color SelectedBg = new Color(0.5f, 0.4f, 0.25f, 0.9f);
        private static readonly Color UnselectedBg = new Color(0.2f, 0.17f, 0.12f, 0.7f);

        // Button references for highlight updates
        private Text _categoryText;
        /// <summary>
        /// Value labels filled by the Update…Display methods; the fallback layout creates no
        /// prolong, conjunction or second-clause labels and leaves those fields null, which is why
        /// each display method checks for null.
        /// </summary>
        private Text _templateText;
        private Text _wordCategoryText;
        private Text _wordText;
        private Text _emoteText;
        private Text _prolongText;
        private Text _conjunctionText;
        private Text _secondCategoryText;
        private Text _secondTemplateText;
        private Text _previewText;
        /// <summary>
        /// One background per row, indexed by _currentRow: nine in the wood-panel layout, five in
        /// the fallback.
        /// </summary>
        private Image[] _rowBackgrounds;
        /// <summary>
        /// Containers for rows 6 to 8; each holds its background, label and value, so one SetActive
        /// call hides or shows the whole row.
        /// </summary>
        private GameObject _conjunctionRow;
        private GameObject _secondCategoryRow;
        private GameObject _secondTemplateRow;
        /// <summary>
        /// Message and reputation labels of the read panel, written by ShowReadUI and, after a vote
        /// succeeds, by VoteOnCurrentMessage.
        /// </summary>
        private Text _messageText;
        private Text _reputationText;

        /// <summary>
        /// Loads the option lists first so they are never null when the display methods read them;
        /// with no categories or word types the template and word lists start empty instead of
        /// throwing.
        /// </summary>
        private void Awake()
        {
            _instance = this;

            _categories = MessageTemplates.Categories.Keys.ToList();
            _wordCategories = MessageTemplates.WordCategories.Keys.ToList();
            _emotes = MessageTemplates.AvailableEmotes.ToList();
            // Example: with categories A and B, the composer opens on the templates of A, matching
            // _categoryIndex 0.
            _templates = _categories.Count > 0 ? MessageTemplates.GetTemplatesByCategory(_categories[0]).ToList() : new List<string>();
            _words = _wordCategories.Count > 0 ? MessageTemplates.GetWordsByCategory(_wordCategories[0]).ToList() : new List<string>();

            // Initialize second template list (same as first initially)
            _secondTemplates = _templates.ToList();

            // Builds the canvas and both panels; the panels end inactive but the overlay does not,
            // which is why HideAllUI follows.
            CreateUIElements();
            // Hides the overlay and clears both mode flags; it leaves input blocking and the
            // cursor alone, since nothing has blocked them yet.
            HideAllUI();

            VikingMessagesPlugin.Log?.LogInfo($"MessageUI initialized - {_categories.Count} categories, {_templates.Count} templates");
        }

        /// <summary>
        /// Runs every frame; the composer takes priority, so reader input is read only when no
        /// message is being created.
        /// </summary>
        private void Update()
        {
            if (_isCreatingMessage)
            {
                HandleCreateInput();
            }
            else if (_isReadingMessage)
            {
                HandleReadInput();
            }
        }

        /// <summary>
        /// Acts on at most one key per frame: because of the else-if chain, holding Up and Right
        /// together only moves the row.
        /// </summary>
        private void HandleCreateInput()
        {
            bool inputDetected = false;

            // Arrow keys and WASD do the same thing; GetKeyDown fires once per press, so holding a
            // key does not repeat the move.
            if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W))
            {
                ChangeRow(-1);
                inputDetected = true;
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S))
            {
                ChangeRow(1);
                inputDetected = true;
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A))
            {
                ChangeOption(-1);
                inputDetected = true;
            }
            else if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D))
            {
                ChangeOption(1);
                inputDetected = true;
            }
            else if (Input.GetKeyDown(KeyCode.E))
            {
                // ConfirmMessage returns early and keeps the panel open when no template is
                // available.
                ConfirmMessage();
                inputDetected = true;
            }
            else if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))
            {
                // Escape and Tab both cancel, which also tries to return the glyph item to the
                // player.
                CancelMessage();
                inputDetected = true;
            }

            if (inputDetected)
            {
                // This clears the axes after a handled key; game input itself stays blocked while
                // the panel is open, so a held key does not move the character.
                Input.ResetInputAxes();
            }
        }

        /// <summary>
        /// Waits out INPUT_DELAY first; then the left button appraises, the right button
        /// disparages, and Escape, E or Return close the panel, with one of these acted on per
        /// frame.
        /// </summary>
        private void HandleReadInput()
        {
            if (_inputDelayTimer > 0)
            {
                // Example: at 60 frames per second the 0.3 second delay lasts about 18 frames; the
                // frame that brings the timer to zero or below still returns, so input counts from
                // the next frame.
                _inputDelayTimer -= Time.deltaTime;
                return;
            }

            if (Input.GetMouseButtonDown(0))
            {
                // Voting leaves the panel open, so the reputation label can be seen changing.
                VoteOnCurrentMessage(true);
            }
            else if (Input.GetMouseButtonDown(1))
            {
                VoteOnCurrentMessage(false);
            }
            else if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Return))
            {
                CloseReadUI();
            }
        }

        /// <summary>
        /// Moves the highlight one row and wraps at the ends. Example without prolonging: maxRow is
        /// 5, so Down on row 5 gives 6 and wraps to 0, and Up on row 0 gives -1 and wraps to 5;
        /// while prolonging the same moves wrap between 0 and 8.
        /// </summary>
        private void ChangeRow(int direction)
        {
            // Row 0: Category, Row 1: Template, Row 2: Word Category, Row 3: Word, Row 4: Emote, Row 5: Prolong
            // If prolonging, also rows 6: Conjunction, Row 7: 2nd Category, Row 8: 2nd Template
            int maxRow = _isProlonging ? 8 : 5;
            _currentRow += direction;
            if (_currentRow < 0) _currentRow = maxRow;
            if (_currentRow > maxRow) _currentRow = 0;
            // Skip the conjunction/second rows if not prolonging and on row 5
            if (!_isProlonging && _currentRow > 5)
            {
                // Handles a row above 5 while not prolonging: moving down restarts at row 0,
                // moving up lands on the Prolong row.
                _currentRow = direction > 0 ? 0 : 5;
            }
            // Only the backgrounds change here; values and the preview stay as they are.
            UpdateRowHighlights();
        }

        /// <summary>
        /// Applies Left or Right to the value in the highlighted row, then rebuilds the preview
        /// whatever row was changed.
        /// </summary>
        private void ChangeOption(int direction)
        {
            switch (_currentRow)
            {
                case 0: // Category
                    // Changing the category loads its templates and resets the template to the
                    // first one, because the old index may not exist in the new list.
                    _categoryIndex = WrapIndex(_categoryIndex + direction, _categories.Count);
                    _templates = MessageTemplates.GetTemplatesByCategory(_categories[_categoryIndex]).ToList();
                    _templateIndex = 0;
                    UpdateCategoryDisplay();
                    UpdateTemplateDisplay();
                    break;
                case 1: // Template
                    _templateIndex = WrapIndex(_templateIndex + direction, _templates.Count);
                    UpdateTemplateDisplay();
                    break;
                case 2: // Word Category
                    _wordCategoryIndex = WrapIndex(_wordCategoryIndex + direction, _wordCategories.Count);
                    // Same pattern for word types: a new word list and the word reset to its first
                    // entry.
                    _words = MessageTemplates.GetWordsByCategory(_wordCategories[_wordCategoryIndex]).ToList();
                    _wordIndex = 0;
                    UpdateWordCategoryDisplay();
                    UpdateWordDisplay();
                    break;
                case 3: // Word
                    // Example: with three words and the last one selected, Right wraps to the
                    // first.
                    _wordIndex = WrapIndex(_wordIndex + direction, _words.Count);
                    UpdateWordDisplay();
                    break;
                case 4: // Emote
                    _emoteIndex = WrapIndex(_emoteIndex + direction, _emotes.Count);
                    UpdateEmoteDisplay();
                    break;
                case 5: // Prolong (Yes/No)
                    // Left and Right both flip the toggle, ignoring direction; rows 6 to 8 appear
                    // or vanish at once, and _currentRow stays on row 5.
                    _isProlonging = !_isProlonging;
                    UpdateProlongDisplay();
                    UpdateProlongRowsVisibility();
                    break;
                case 6: // Conjunction
                    // Wraps over the nine fixed phrases in Conjunctions.
                    _conjunctionIndex = WrapIndex(_conjunctionIndex + direction, Conjunctions.Count);
                    UpdateConjunctionDisplay();
                    break;
                case 7: // Second Category
                    _secondCategoryIndex = WrapIndex(_secondCategoryIndex + direction, _categories.Count);
                    // The second category has its own template list, so changing it leaves the
                    // first clause untouched.
                    _secondTemplates = MessageTemplates.GetTemplatesByCategory(_categories[_secondCategoryIndex]).ToList();
                    _secondTemplateIndex = 0;
                    UpdateSecondCategoryDisplay();
                    UpdateSecondTemplateDisplay();
                    break;
                case 8: // Second Template
                    // Wraps within the second category's templates, whose count can differ from
                    // the first list's.
                    _secondTemplateIndex = WrapIndex(_secondTemplateIndex + direction, _secondTemplates.Count);
                    UpdateSecondTemplateDisplay();
                    break;
            }
            // Rebuilt even after a change that does not alter it, such as a new gesture.
            UpdatePreview();
        }

        /// <summary>
        /// Wraps an index that has moved one step past either end. Example with count 4: -1 becomes
        /// 3, 4 becomes 0, 2 stays 2; a count of zero returns 0. It is not a modulo, so -2 would
        /// also give 3, which suits callers here because each moves by one.
        /// </summary>
        private int WrapIndex(int index, int count)
        {
            if (count == 0) return 0;
            if (index < 0) return count - 1;
            if (index >= count) return 0;
            return index;
        }

        /// <summary>
        /// Paints the selected row and dims the rest; a null array or null entries are skipped, and
        /// a _currentRow past the array's end leaves every row dim.
        /// </summary>
        private void UpdateRowHighlights()
        {
            if (_rowBackgrounds == null) return;
            for (int i = 0; i < _rowBackgrounds.Length; i++)
            {
                if (_rowBackgrounds[i] != null)
                {
                    _rowBackgrounds[i].color = (i == _currentRow) ? SelectedBg : UnselectedBg;
                }
            }
        }

        /// <summary>
        /// Each display method writes the current choice between arrows, such as ◄ name ►, and
        /// skips the write when the label is missing or the list is empty, where indexing would
        /// throw.
        /// </summary>
        private void UpdateCategoryDisplay()
        {
            if (_categoryText != null && _categories.Count > 0)
                _categoryText.text = $"◄ {_categories[_categoryIndex]} ►";
        }

        private void UpdateTemplateDisplay()
        {
            if (_templateText != null && _templates.Count > 0)
                _templateText.text = $"◄ {_templates[_templateIndex]} ►";
        }

        private void UpdateWordCategoryDisplay()
        {
            if (_wordCategoryText != null && _wordCategories.Count > 0)
                _wordCategoryText.text = $"◄ {_wordCategories[_wordCategoryIndex]} ►";
        }

        private void UpdateWordDisplay()
        {
            if (_wordText != null && _words.Count > 0)
                _wordText.text = $"◄ {_words[_wordIndex]} ►";
        }

        private void UpdateEmoteDisplay()
        {
            if (_emoteText != null && _emotes.Count > 0)
                _emoteText.text = $"◄ {_emotes[_emoteIndex]} ►";
        }

        /// <summary>
        /// Yes or No mirrors _isProlonging; the fallback layout has no label for it, so there the
        /// toggle shows no text.
        /// </summary>
        private void UpdateProlongDisplay()
        {
            if (_prolongText != null)
                _prolongText.text = _isProlonging ? "◄ Yes ►" : "◄ No ►";
        }

        /// <summary>
        /// Shows rows 6 to 8 only while prolonging, then repaints highlights so a row that has just
        /// appeared gets its colour.
        /// </summary>
        private void UpdateProlongRowsVisibility()
        {
            if (_conjunctionRow != null) _conjunctionRow.SetActive(_isProlonging);
            if (_secondCategoryRow != null) _secondCategoryRow.SetActive(_isProlonging);
            if (_secondTemplateRow != null) _secondTemplateRow.SetActive(_isProlonging);
            UpdateRowHighlights();
        }

        private void UpdateConjunctionDisplay()
        {
            if (_conjunctionText != null && Conjunctions.Count > 0)
                _conjunctionText.text = $"◄ {Conjunctions[_conjunctionIndex]} ►";
        }

        private void UpdateSecondCategoryDisplay()
        {
            if (_secondCategoryText != null && _categories.Count > 0)
                _secondCategoryText.text = $"◄ {_categories[_secondCategoryIndex]} ►";
        }

        /// <summary>
        /// Also checks _secondTemplates for null, unlike the other list displays.
        /// </summary>
        private void UpdateSecondTemplateDisplay()
        {
            if (_secondTemplateText != null && _secondTemplates != null && _secondTemplates.Count > 0)
                _secondTemplateText.text = $"◄ {_secondTemplates[_secondTemplateIndex]} ►";
        }

        /// <summary>
        /// Builds the quoted sentence the player will see by running the chosen template and word
        /// through MessageTemplates.FormatMessage; when prolonging, a second formatted clause
        /// follows on a new line after the conjunction.
        /// </summary>
        private void UpdatePreview()
        {
            if (_previewText == null) return;

            // Out-of-range indices or empty lists give an empty template or word instead of an
            // exception.
            string template = _templates.Count > _templateIndex ? _templates[_templateIndex] : "";
            string word = _words.Count > _wordIndex ? _words[_wordIndex] : "";

            // Format first message
            string preview = MessageTemplates.FormatMessage(template, word);

            // Add second message if prolonging
            if (_isProlonging && _secondTemplates != null && _secondTemplates.Count > _secondTemplateIndex)
            {
                // The second clause reuses the first clause's word; there is no separate word
                // choice for it.
                string conjunction = Conjunctions.Count > _conjunctionIndex ? Conjunctions[_conjunctionIndex] : ",";
                string secondTemplate = _secondTemplates[_secondTemplateIndex];
                // Second message uses lowercase
                string secondResult = MessageTemplates.FormatMessage(secondTemplate, word);
                // The whole formatted second clause is lowercased, the inserted word included.
                secondResult = secondResult.ToLower();

                // Example: if the clauses format to Look ahead and Be wary and the conjunction is
                // but, the preview reads Look ahead on the first line and but, be wary on the
                // second.
                preview = $"{preview}\n{conjunction} {secondResult}";
            }

            // One pair of quotes wraps the whole text, both lines included.
            _previewText.text = $"\"{preview}\"";
        }

        /// <summary>
        /// Refreshes every label, the preview, the highlights and the visibility of the prolong
        /// rows from the current state; ShowCreateUI calls it after resetting that state.
        /// </summary>
        private void UpdateAllDisplays()
        {
            UpdateCategoryDisplay();
            UpdateTemplateDisplay();
            UpdateWordCategoryDisplay();
            UpdateWordDisplay();
            UpdateEmoteDisplay();
            UpdateProlongDisplay();
            UpdateConjunctionDisplay();
            UpdateSecondCategoryDisplay();
            UpdateSecondTemplateDisplay();
            UpdatePreview();
            UpdateRowHighlights();
            // Hides rows 6 to 8 when a session opens with prolonging reset to off.
            UpdateProlongRowsVisibility();
        }

        /// <summary>
        /// Creates a screen-space canvas under this object and adds the overlay, then the create
        /// panel, then the read panel; later siblings draw on top, so both panels appear above the
        /// overlay.
        /// </summary>
        private void CreateUIElements()
        {
            // Create Canvas
            GameObject canvasObj = new GameObject("VikingMessagesCanvas");
            canvasObj.transform.SetParent(this.transform);
            _canvas = canvasObj.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 200 draws this canvas above overlay canvases with a lower order.
            _canvas.sortingOrder = 200;

            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            // Sizes below are in 1920x1080 reference pixels and scale with the real screen.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);

            // The raycaster lets the canvas's images receive pointer hits.
            canvasObj.AddComponent<GraphicRaycaster>();

            // Create background overlay (click to not interact with game)
            _backgroundOverlay = CreatePanel("BackgroundOverlay", canvasObj.transform,
                Vector2.zero, new Vector2(4000, 4000));
            // At 4000 by 4000 around the screen centre the overlay covers the whole reference
            // screen; alpha 0.5 dims the world behind the panels.
            _backgroundOverlay.GetComponent<Image>().color = new Color(0, 0, 0, 0.5f);

            // Create Create Message Panel - HORIZONTAL rows for each setting
            CreateMessageCreateUI(canvasObj.transform);

            // Create Read Message Panel
            CreateMessageReadUI(canvasObj.transform);
        }

        /// <summary>
        /// Builds the composer on a Jotunn wood panel when GUIManager is available, anchoring each
        /// row to the panel's top; if GUIManager is missing, no panel comes back or anything
        /// throws, it falls through to a plain image panel with five rows.
        /// </summary>
        private void CreateMessageCreateUI(Transform parent)
        {
            var guiMgr = GUIManager.Instance;
            if (guiMgr != null)
            {
                try
                {
                    // Create a Valheim woodpanel for the create UI
                    _createPanel = guiMgr.CreateWoodpanel(
                        parent,
                        new Vector2(0.5f, 0.5f),
                        new Vector2(0.5f, 0.5f),
                        new Vector2(0, 0),
                        600,  // width
                        620,  // height
                        false
                    );

                    // A null panel skips the styled layout without an exception and reaches the
                    // fallback.
                    if (_createPanel != null)
                    {
                        // The bold font is used for the title and preview, the regular one for row
                        // labels, values and the hint.
                        var font = guiMgr.AveriaSerifBold;
                        var fontSmall = guiMgr.AveriaSerif;
                        var orange = guiMgr.ValheimOrange;

                        // Title
                        var title = guiMgr.CreateText(
                            text: "Inscribe Message",
                            parent: _createPanel.transform,
                            anchorMin: new Vector2(0.5f, 1f),
                            anchorMax: new Vector2(0.5f, 1f),
                            position: new Vector2(0, -35),
                            font: font,
                            fontSize: 24,
                            color: orange,
                            outline: true,
                            outlineColor: Color.black,
                            width: 560,
                            height: 40,
                            addContentSizeFitter: false
                        );
                        // The null check means a missing Text component only skips the alignment.
                        var titleText = title.GetComponent<Text>();
                        if (titleText != null)
                            titleText.alignment = TextAnchor.MiddleCenter;

                        // Row backgrounds and buttons - using horizontal layout
                        _rowBackgrounds = new Image[9];
                        // Rows go downward from the panel's top edge, 38 units apart: -75, -113
                        // and so on, down to -379 for row 8.
                        float y = -75f;
                        float rowSpacing = 38f;

                        // Row 0: Category (horizontal: < Category >)
                        _rowBackgrounds[0] = CreateNativeRow(_createPanel.transform, y, guiMgr);
                        CreateNativeLabel(_createPanel.transform, "Category:", new Vector2(-80, y), fontSmall, orange);
                        _categoryText = CreateNativeValue(_createPanel.transform, new Vector2(80, y), fontSmall);
                        y -= rowSpacing;

                        // Row 1: Template
                        _rowBackgrounds[1] = CreateNativeRow(_createPanel.transform, y, guiMgr);
                        CreateNativeLabel(_createPanel.transform, "Template:", new Vector2(-80, y), fontSmall, orange);
                        _templateText = CreateNativeValue(_createPanel.transform, new Vector2(80, y), fontSmall);
                        y -= rowSpacing;

                        // Row 2: Word Category
                        _rowBackgrounds[2] = CreateNativeRow(_createPanel.transform, y, guiMgr);
                        CreateNativeLabel(_createPanel.transform, "Word Type:", new Vector2(-80, y), fontSmall, orange);
                        _wordCategoryText = CreateNativeValue(_createPanel.transform, new Vector2(80, y), fontSmall);
                        y -= rowSpacing;

                        // Row 3: Word
                        _rowBackgrounds[3] = CreateNativeRow(_createPanel.transform, y, guiMgr);
                        CreateNativeLabel(_createPanel.transform, "Word:", new Vector2(-80, y), fontSmall, orange);
                        _wordText = CreateNativeValue(_createPanel.transform, new Vector2(80, y), fontSmall);
                        y -= rowSpacing;

                        // Row 4: Emote
                        _rowBackgrounds[4] = CreateNativeRow(_createPanel.transform, y, guiMgr);
                        CreateNativeLabel(_createPanel.transform, "Gesture:", new Vector2(-80, y), fontSmall, orange);
                        _emoteText = CreateNativeValue(_createPanel.transform, new Vector2(80, y), fontSmall);
                        y -= rowSpacing;

                        // Row 5: Prolong (Yes/No toggle)
                        _rowBackgrounds[5] = CreateNativeRow(_createPanel.transform, y, guiMgr);
                        CreateNativeLabel(_createPanel.transform, "Prolong:", new Vector2(-80, y), fontSmall, orange);
                        _prolongText = CreateNativeValue(_createPanel.transform, new Vector2(80, y), fontSmall);
                        y -= rowSpacing;

                        // Row 6: Conjunction (hidden by default, shown when prolonging)
                        var conjunctionRow = CreateNativeRowWithParent(_createPanel.transform, y, guiMgr, out _rowBackgrounds[6]);
                        _conjunctionRow = conjunctionRow;
                        CreateNativeLabelInParent(conjunctionRow.transform, "Conjunction:", new Vector2(-80, 0), fontSmall, orange);
                        _conjunctionText = CreateNativeValueInParent(conjunctionRow.transform, new Vector2(80, 0), fontSmall);
                        // Hidden until the Prolong toggle is set; ChangeRow also keeps the
                        // selection off these rows until then.
                        _conjunctionRow.SetActive(false);
                        y -= rowSpacing;

                        // Row 7: Second Category (hidden by default)
                        var secondCategoryRow = CreateNativeRowWithParent(_createPanel.transform, y, guiMgr, out _rowBackgrounds[7]);
                        _secondCategoryRow = secondCategoryRow;
                        CreateNativeLabelInParent(secondCategoryRow.transform, "2nd Category:", new Vector2(-80, 0), fontSmall, orange);
                        _secondCategoryText = CreateNativeValueInParent(secondCategoryRow.transform, new Vector2(80, 0), fontSmall);
                        _secondCategoryRow.SetActive(false);
                        y -= rowSpacing;

                        // Row 8: Second Template (hidden by default)
                        var secondTemplateRow = CreateNativeRowWithParent(_createPanel.transform, y, guiMgr, out _rowBackgrounds[8]);
                        _secondTemplateRow = secondTemplateRow;
                        CreateNativeLabelInParent(secondTemplateRow.transform, "2nd Template:", new Vector2(-80, 0), fontSmall, orange);
                        _secondTemplateText = CreateNativeValueInParent(secondTemplateRow.transform, new Vector2(80, 0), fontSmall);
                        _secondTemplateRow.SetActive(false);
                        // An extra 10 units of gap below row 8 puts the preview heading at -427.
                        y -= rowSpacing + 10f;

                        // Preview label
                        var previewLabel = guiMgr.CreateText(
                            text: "─── Preview ───",
                            parent: _createPanel.transform,
                            anchorMin: new Vector2(0.5f, 1f),
                            anchorMax: new Vector2(0.5f, 1f),
                            position: new Vector2(0, y),
                            font: fontSmall,
                            fontSize: 14,
                            color: new Color(0.7f, 0.65f, 0.5f),
                            outline: true,
                            outlineColor: Color.black,
                            width: 560,
                            height: 25,
                            addContentSizeFitter: false
                        );
                        var labelText = previewLabel.GetComponent<Text>();
                        if (labelText != null)
                            labelText.alignment = TextAnchor.MiddleCenter;
                        // The preview text sits 55 lower, at -482, with a 65-unit height for the
                        // two-line prolonged preview.
                        y -= 55f;

                        // Preview text
                        var preview = guiMgr.CreateText(
                            text: "",
                            parent: _createPanel.transform,
                            anchorMin: new Vector2(0.5f, 1f),
                            anchorMax: new Vector2(0.5f, 1f),
                            position: new Vector2(0, y),
                            font: font,
                            fontSize: 18,
                            color: orange,
                            outline: true,
                            outlineColor: Color.black,
                            width: 560,
                            height: 65,
                            addContentSizeFitter: false
                        );
                        // Kept in _previewText, which UpdatePreview rewrites after each change.
                        _previewText = preview.GetComponent<Text>();
                        _previewText.alignment = TextAnchor.MiddleCenter;

                        // Controls hint
                        var hint = guiMgr.CreateText(
                            text: "[↑↓] Row    [←→] Option    [E] Confirm    [Esc] Cancel",
                            parent: _createPanel.transform,
                            anchorMin: new Vector2(0.5f, 0f),
                            anchorMax: new Vector2(0.5f, 0f),
                            position: new Vector2(0, 35),
                            font: fontSmall,
                            fontSize: 13,
                            color: new Color(0.7f, 0.65f, 0.5f),
                            outline: true,
                            outlineColor: Color.black,
                            width: 560,
                            height: 30,
                            addContentSizeFitter: false
                        );
                        var hintText = hint.GetComponent<Text>();
                        if (hintText != null)
                            hintText.alignment = TextAnchor.MiddleCenter;

                        // The finished panel starts hidden, and the return skips the fallback
                        // below.
                        _createPanel.SetActive(false);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged; the fallback then replaces
                    // _createPanel, _rowBackgrounds and the main row labels.
                    VikingMessagesPlugin.Log?.LogWarning($"Failed to create Valheim-style create panel: {ex.Message}");
                }
            }

            // Fallback: create panel manually (original style)
            _createPanel = CreatePanel("CreateMessagePanel", parent,
                Vector2.zero, new Vector2(520, 440));
            // Fallback panel: a 520 by 440 image centred on screen, so its children use offsets
            // from the centre, such as 185 for the title.
            _createPanel.GetComponent<Image>().color = PanelColor;
            AddBorder(_createPanel);

            // Title
            CreateText("Title", _createPanel.transform,
                new Vector2(0, 185), new Vector2(480, 40),
                "═══ INSCRIBE MESSAGE ═══",
                22, TextAnchor.MiddleCenter, HighlightColor);

            // Row backgrounds - using horizontal layout
            _rowBackgrounds = new Image[5]; // Category, Template, WordCat, Word, Emote
            // Five rows at 125, 83, 41, -1 and -43, then the preview heading at -95 and the
            // preview at -130; there are no prolong or second-clause rows here.
            float rowY = 125f;
            float spacing = 42f;

            // Row 0: Category (horizontal: < Category >)
            _rowBackgrounds[0] = CreateRowBackground(_createPanel.transform, rowY);
            CreateText("CategoryLabel", _createPanel.transform,
                new Vector2(-160, rowY), new Vector2(120, 35), "Category:", 15, TextAnchor.MiddleRight, TextColor);
            _categoryText = CreateText("CategoryValue", _createPanel.transform,
                new Vector2(60, rowY), new Vector2(240, 35), "", 14, TextAnchor.MiddleCenter, TextColor);
            rowY -= spacing;

            // Row 1: Template
            _rowBackgrounds[1] = CreateRowBackground(_createPanel.transform, rowY);
            CreateText("TemplateLabel", _createPanel.transform,
                new Vector2(-160, rowY), new Vector2(120, 35), "Template:", 15, TextAnchor.MiddleRight, TextColor);
            _templateText = CreateText("TemplateValue", _createPanel.transform,
                new Vector2(60, rowY), new Vector2(240, 35), "", 14, TextAnchor.MiddleCenter, TextColor);
            rowY -= spacing;

            // Row 2: Word Category
            _rowBackgrounds[2] = CreateRowBackground(_createPanel.transform, rowY);
            CreateText("WordCatLabel", _createPanel.transform,
                new Vector2(-160, rowY), new Vector2(120, 35), "Word Type:", 15, TextAnchor.MiddleRight, TextColor);
            _wordCategoryText = CreateText("WordCatValue", _createPanel.transform,
                new Vector2(60, rowY), new Vector2(240, 35), "", 14, TextAnchor.MiddleCenter, TextColor);
            rowY -= spacing;

            // Row 3: Word
            _rowBackgrounds[3] = CreateRowBackground(_createPanel.transform, rowY);
            CreateText("WordLabel", _createPanel.transform,
                new Vector2(-160, rowY), new Vector2(120, 35), "Word:", 15, TextAnchor.MiddleRight, TextColor);
            _wordText = CreateText("WordValue", _createPanel.transform,
                new Vector2(60, rowY), new Vector2(240, 35), "", 14, TextAnchor.MiddleCenter, TextColor);
            rowY -= spacing;

            // Row 4: Emote
            _rowBackgrounds[4] = CreateRowBackground(_createPanel.transform, rowY);
            CreateText("EmoteLabel", _createPanel.transform,
                new Vector2(-160, rowY), new Vector2(120, 35), "Gesture:", 15, TextAnchor.MiddleRight, TextColor);
            _emoteText = CreateText("EmoteValue", _createPanel.transform,
                new Vector2(60, rowY), new Vector2(240, 35), "", 14, TextAnchor.MiddleCenter, TextColor);
            rowY -= spacing + 10f;

            // Preview
            CreateText("PreviewLabel", _createPanel.transform,
                new Vector2(0, rowY), new Vector2(480, 25), "── Preview ──", 14, TextAnchor.MiddleCenter, TextColor);
            rowY -= 35f;
            _previewText = CreateText("Preview", _createPanel.transform,
                new Vector2(0, rowY), new Vector2(480, 40), "", 18, TextAnchor.MiddleCenter, HighlightColor);

            // Controls hint
            CreateText("Controls", _createPanel.transform,
                new Vector2(0, -190), new Vector2(480, 40),
                "[↑↓] Row    [←→] Option    [E] Confirm    [Esc] Cancel",
                12, TextAnchor.MiddleCenter, new Color(0.6f, 0.55f, 0.45f));

            // Hidden until ShowCreateUI.
            _createPanel.SetActive(false);
        }

        // Valheim-style native UI helper methods
        private Image CreateNativeRow(Transform parent, float yPos, GUIManager guiMgr)
        {
            // Create a simple background image for the row
            GameObject rowObj = new GameObject("RowBg");
            rowObj.transform.SetParent(parent, false);

            // Anchored to the panel's top centre so yPos counts down from its top edge, matching
            // the label and value helpers; the background is 500 by 38.
            RectTransform rt = rowObj.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0, yPos);
            rt.sizeDelta = new Vector2(500, 38);

            Image img = rowObj.AddComponent<Image>();
            // Starting colour only; UpdateRowHighlights replaces it with SelectedBg or
            // UnselectedBg when the panel is first refreshed.
            img.color = new Color(0.2f, 0.15f, 0.1f, 0.5f);

            return img;
        }

        /// <summary>
        /// Right-aligned label 180 wide with a one-unit black outline, anchored like
        /// CreateNativeRow so the same y lines up with the row; font and colour come from the
        /// caller.
        /// </summary>
        private void CreateNativeLabel(Transform parent, string text, Vector2 position, Font font, Color color)
        {
            GameObject obj = new GameObject("Label");
            obj.transform.SetParent(parent, false);

            Text txt = obj.AddComponent<Text>();
            txt.text = text;
            txt.font = font;
            txt.fontSize = 16;
            txt.color = color;
            txt.alignment = TextAnchor.MiddleRight;

            // Adding the Text component also adds the RectTransform fetched here.
            RectTransform rt = obj.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(180, 35);
            rt.anchoredPosition = position;

            Outline outline = obj.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1, -1);
        }

        /// <summary>
        /// Centred value label 280 wide that the display methods write into; returned so the caller
        /// can keep it in a field.
        /// </summary>
        private Text CreateNativeValue(Transform parent, Vector2 position, Font font)
        {
            GameObject obj = new GameObject("Value");
            obj.transform.SetParent(parent, false);

            Text txt = obj.AddComponent<Text>();
            txt.text = "";
            txt.font = font;
            txt.fontSize = 15;
            txt.color = new Color(0.95f, 0.9f, 0.8f);
            txt.alignment = TextAnchor.MiddleCenter;

            RectTransform rt = obj.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(280, 35);
            rt.anchoredPosition = position;

            Outline outline = obj.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1, -1);

            return txt;
        }

        // Versions for child rows (children anchor at the row's center instead of the panel's top)
        private GameObject CreateNativeRowWithParent(Transform parent, float yPos, GUIManager guiMgr, out Image bgImage)
        {
            // Container 560 wide, anchored to the panel's top at yPos; the background is its
            // child, so hiding the container hides it too.
            GameObject rowObj = new GameObject("Row");
            rowObj.transform.SetParent(parent, false);

            RectTransform rt = rowObj.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0, yPos);
            rt.sizeDelta = new Vector2(560, 38);

            // Background as child
            GameObject bgObj = new GameObject("RowBg");
            bgObj.transform.SetParent(rowObj.transform, false);
            RectTransform bgRt = bgObj.AddComponent<RectTransform>();
            // Anchors at both corners with zero size offset stretch the background over the whole
            // container.
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.sizeDelta = Vector2.zero;
            bgImage = bgObj.AddComponent<Image>();
            bgImage.color = new Color(0.2f, 0.15f, 0.1f, 0.5f);

            return rowObj;
        }

        /// <summary>
        /// Same as CreateNativeLabel but anchored at the parent's centre, so a position y of 0 is
        /// the row's middle.
        /// </summary>
        private void CreateNativeLabelInParent(Transform parent, string text, Vector2 position, Font font, Color color)
        {
            GameObject obj = new GameObject("Label");
            obj.transform.SetParent(parent, false);

            Text txt = obj.AddComponent<Text>();
            txt.text = text;
            txt.font = font;
            txt.fontSize = 16;
            txt.color = color;
            txt.alignment = TextAnchor.MiddleRight;

            RectTransform rt = obj.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(180, 35);
            rt.anchoredPosition = position;

            Outline outline = obj.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1, -1);
        }

        /// <summary>
        /// Centre-anchored counterpart of CreateNativeValue for labels inside a row container.
        /// </summary>
        private Text CreateNativeValueInParent(Transform parent, Vector2 position, Font font)
        {
            GameObject obj = new GameObject("Value");
            obj.transform.SetParent(parent, false);

            Text txt = obj.AddComponent<Text>();
            txt.text = "";
            txt.font = font;
            txt.fontSize = 15;
            txt.color = new Color(0.95f, 0.9f, 0.8f);
            txt.alignment = TextAnchor.MiddleCenter;

            RectTransform rt = obj.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(280, 35);
            rt.anchoredPosition = position;

            Outline outline = obj.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1, -1);

            return txt;
        }

        /// <summary>
        /// Fallback row background, 480 by 38, anchored at the panel's centre like the fallback
        /// texts and starting in UnselectedBg.
        /// </summary>
        private Image CreateRowBackground(Transform parent, float yPos)
        {
            GameObject rowObj = new GameObject("RowBg");
            rowObj.transform.SetParent(parent, false);

            RectTransform rt = rowObj.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0, yPos);
            rt.sizeDelta = new Vector2(480, 38);

            Image img = rowObj.AddComponent<Image>();
            img.color = UnselectedBg;

            return img;
        }

        /// <summary>
        /// Builds the reader the same way as the composer: a wood panel lifted 100 units above the
        /// screen centre when GUIManager works, otherwise a plain 550 by 220 panel at the same
        /// spot.
        /// </summary>
        private void CreateMessageReadUI(Transform parent)
        {
            var guiMgr = GUIManager.Instance;
            if (guiMgr != null)
            {
                try
                {
                    // Create a Valheim woodpanel for the read UI (positioned higher up)
                    _readPanel = guiMgr.CreateWoodpanel(
                        parent,
                        new Vector2(0.5f, 0.5f),
                        new Vector2(0.5f, 0.5f),
                        new Vector2(0, 100),
                        550,  // width
                        220,  // height
                        false
                    );

                    // In the wood-panel layout the message and reputation are placed from the top
                    // edge and the hint from the bottom; the fallback uses offsets from the
                    // centre.
                    if (_readPanel != null)
                    {
                        var font = guiMgr.AveriaSerifBold;
                        var fontSmall = guiMgr.AveriaSerif;

                        // Message text
                        var msgObj = guiMgr.CreateText(
                            text: "",
                            parent: _readPanel.transform,
                            anchorMin: new Vector2(0.5f, 1f),
                            anchorMax: new Vector2(0.5f, 1f),
                            position: new Vector2(0, -50),
                            font: font,
                            fontSize: 22,
                            color: new Color(1f, 0.95f, 0.8f),  // Slightly brighter
                            outline: true,
                            outlineColor: Color.black,
                            width: 500,
                            height: 60,
                            addContentSizeFitter: false
                        );
                        // Starts empty; ShowReadUI fills it with the quoted message each time the
                        // panel opens.
                        _messageText = msgObj.GetComponent<Text>();
                        _messageText.alignment = TextAnchor.MiddleCenter;

                        // Reputation text
                        var repObj = guiMgr.CreateText(
                            text: "Reputation: 0",
                            parent: _readPanel.transform,
                            anchorMin: new Vector2(0.5f, 1f),
                            anchorMax: new Vector2(0.5f, 1f),
                            position: new Vector2(0, -110),
                            font: fontSmall,
                            fontSize: 18,
                            color: guiMgr.ValheimOrange,
                            outline: true,
                            outlineColor: Color.black,
                            width: 500,
                            height: 35,
                            addContentSizeFitter: false
                        );
                        _reputationText = repObj.GetComponent<Text>();
                        _reputationText.alignment = TextAnchor.MiddleCenter;

                        // Controls hint
                        var hint = guiMgr.CreateText(
                            text: "[Left Click] Appraise    [Right Click] Disparage    [E/Esc] Close",
                            parent: _readPanel.transform,
                            anchorMin: new Vector2(0.5f, 0f),
                            anchorMax: new Vector2(0.5f, 0f),
                            position: new Vector2(0, 40),
                            font: fontSmall,
                            fontSize: 14,
                            color: new Color(0.7f, 0.65f, 0.5f),
                            outline: true,
                            outlineColor: Color.black,
                            width: 520,
                            height: 35,
                            addContentSizeFitter: false
                        );
                        hint.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

                        // Starts hidden, and the return skips the fallback.
                        _readPanel.SetActive(false);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Failure is logged and the fallback below replaces _readPanel, _messageText
                    // and _reputationText.
                    VikingMessagesPlugin.Log?.LogWarning($"Failed to create Valheim-style read panel: {ex.Message}");
                }
            }

            // Fallback: create panel manually (original style) - positioned higher up
            _readPanel = CreatePanel("ReadMessagePanel", parent,
                new Vector2(0, 100), new Vector2(550, 220));
            // Fallback texts sit at 50 for the message, -10 for the reputation and -70 for the
            // hint, measured from the panel centre.
            _readPanel.GetComponent<Image>().color = PanelColor;
            AddBorder(_readPanel);

            _messageText = CreateText("MessageText", _readPanel.transform,
                new Vector2(0, 50), new Vector2(500, 60),
                "", 22, TextAnchor.MiddleCenter, TextColor);

            _reputationText = CreateText("ReputationText", _readPanel.transform,
                new Vector2(0, -10), new Vector2(500, 35),
                "Reputation: 0", 18, TextAnchor.MiddleCenter, HighlightColor);

            CreateText("ControlsHint", _readPanel.transform,
                new Vector2(0, -70), new Vector2(520, 35),
                "[Left Click] Appraise    [Right Click] Disparage    [E/Esc] Close",
                14, TextAnchor.MiddleCenter, new Color(0.6f, 0.55f, 0.45f));

            _readPanel.SetActive(false);
        }

        #region UI Helper Methods

        /// <summary>
        /// Centre-anchored image of the given size and position; used for the overlay and both
        /// fallback panels, each of which sets its colour again after creation.
        /// </summary>
        private GameObject CreatePanel(string name, Transform parent, Vector2 position, Vector2 size)
        {
            GameObject panelObj = new GameObject(name);
            panelObj.transform.SetParent(parent, false);

            RectTransform rt = panelObj.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;

            Image img = panelObj.AddComponent<Image>();
            img.color = PanelColor;

            return panelObj;
        }

        /// <summary>
        /// Outline effect in BorderColor at a distance of 2 units, serving as the frame of the
        /// fallback panels.
        /// </summary>
        private void AddBorder(GameObject panel)
        {
            Outline outline = panel.AddComponent<Outline>();
            outline.effectColor = BorderColor;
            outline.effectDistance = new Vector2(2, 2);
        }

        /// <summary>
        /// Centre-anchored text for the fallback layout; each text it makes uses the built-in Arial
        /// font rather than GUIManager's fonts.
        /// </summary>
        private Text CreateText(string name, Transform parent, Vector2 position, Vector2 size,
            string content, int fontSize, TextAnchor alignment, Color color)
        {
            GameObject textObj = new GameObject(name);
            textObj.transform.SetParent(parent, false);

            RectTransform rt = textObj.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;

            Text txt = textObj.AddComponent<Text>();
            txt.text = content;
            txt.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            txt.fontSize = fontSize;
            txt.color = color;
            txt.alignment = alignment;

            return txt;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Opens the composer for a message to be placed at position and rotation: resets every
        /// selection, reloads the option lists so later template changes show up, redraws, then
        /// shows the panel and frees the cursor.
        /// </summary>
        public void ShowCreateUI(Vector3 position, Quaternion rotation)
        {
            VikingMessagesPlugin.Log?.LogInfo($"ShowCreateUI called");
            // Kept until ConfirmMessage uses them.
            _pendingPosition = position;
            _pendingRotation = rotation;

            // Reset selections
            _categoryIndex = 0;
            _templateIndex = 0;
            _wordCategoryIndex = 0;
            _wordIndex = 0;
            _emoteIndex = 0;
            _currentRow = 0;

            // Reset prolong state
            _isProlonging = false;
            _conjunctionIndex = 0;
            _secondCategoryIndex = 0;
            _secondTemplateIndex = 0;

            // Refresh lists
            _categories = MessageTemplates.Categories.Keys.ToList();
            _wordCategories = MessageTemplates.WordCategories.Keys.ToList();
            _emotes = MessageTemplates.AvailableEmotes.ToList();
            // With no categories the previous template lists stay as they were; the same holds for
            // words below.
            if (_categories.Count > 0)
            {
                _templates = MessageTemplates.GetTemplatesByCategory(_categories[0]).ToList();
                _secondTemplates = _templates.ToList();
            }
            if (_wordCategories.Count > 0)
            {
                _words = MessageTemplates.GetWordsByCategory(_wordCategories[0]).ToList();
            }

            // Refreshed before showing, so the panel never appears with the previous session's
            // values.
            UpdateAllDisplays();

            // The overlay comes up with the panel so the world behind is dimmed while composing.
            _backgroundOverlay?.SetActive(true);
            _createPanel?.SetActive(true);
            // From the next Update on, keys go to HandleCreateInput.
            _isCreatingMessage = true;

            // Block game input and unlock cursor
            GUIManager.BlockInput(true);
            // RelockCursor restores the locked, hidden cursor when the panel closes.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            VikingMessagesPlugin.Log?.LogInfo($"Create UI shown - templates: {_templates.Count}, words: {_words.Count}");
        }

        /// <summary>
        /// Opens the reader for one message: stores its id for voting, shows the text in quotes
        /// with its reputation, and starts the input delay.
        /// </summary>
        public void ShowReadUI(string messageId, string messageText, int reputation)
        {
            VikingMessagesPlugin.Log?.LogInfo($"ShowReadUI called: id={messageId}, rep={reputation}");
            _currentMessageId = messageId;

            if (_messageText != null)
                _messageText.text = $"\"{messageText}\"";

            if (_reputationText != null)
                _reputationText.text = $"Reputation: {reputation}";

            _backgroundOverlay?.SetActive(true);
            _readPanel?.SetActive(true);
            _isReadingMessage = true;
            // Restarted on every open, so a press in the first 0.3 seconds after each open is
            // ignored.
            _inputDelayTimer = INPUT_DELAY;

            // Game input is blocked while reading, in the same way as for the create panel.
            GUIManager.BlockInput(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Places the composed message. Unlike UpdatePreview it does not format the text: the raw
        /// template, plus the lowercased second template when prolonging, goes to
        /// MessageManagerAlt.PlaceMessage together with the word and the gesture's index.
        /// </summary>
        private void ConfirmMessage()
        {
            string selectedTemplate = _templates.Count > _templateIndex ? _templates[_templateIndex] : "";
            string selectedWord = _words.Count > _wordIndex ? _words[_wordIndex] : "";
            // The gesture is passed as its index into _emotes, not its name.
            int selectedEmote = _emoteIndex;

            // Build final message text
            string finalMessage = selectedTemplate;

            // If prolonging, append the conjunction and second template
            if (_isProlonging && _secondTemplates != null && _secondTemplates.Count > _secondTemplateIndex)
            {
                // Same bare-comma default as in UpdatePreview.
                string conjunction = Conjunctions.Count > _conjunctionIndex ? Conjunctions[_conjunctionIndex] : ",";
                string secondTemplate = _secondTemplates[_secondTemplateIndex];
                // Second message is lowercase
                secondTemplate = secondTemplate.ToLower();
                // Example: template A, conjunction or, and second template B give A, a line break,
                // then or, followed by B in lowercase.
                finalMessage = $"{selectedTemplate}\n{conjunction} {secondTemplate}";
            }

            // Logged before the empty check, so an attempt with no template still appears in the
            // log.
            VikingMessagesPlugin.Log?.LogInfo($"ConfirmMessage: template='{finalMessage}', word='{selectedWord}', emote={selectedEmote}, prolonged={_isProlonging}");

            // Without a template nothing is placed and the panel stays open with input still
            // blocked.
            if (string.IsNullOrEmpty(selectedTemplate))
            {
                VikingMessagesPlugin.Log?.LogWarning("No template selected!");
                return;
            }

            // Create the message
            MessageManagerAlt.PlaceMessage(_pendingPosition, _pendingRotation, finalMessage, selectedWord, selectedEmote);

            // Play placement sound
            SoundManager.PlayMessagePlaced();

            // Close UI
            HideAllUI();
            // Panels are hidden first, then input and the locked cursor go back to the game.
            RelockCursor();
        }

        /// <summary>
        /// Closes the composer and tries to give back one glyph item built from the MessageGlyph
        /// prefab's item data.
        /// </summary>
        private void CancelMessage()
        {
            // The panel closes before the refund, so a refund that throws still leaves the UI
            // closed and input restored.
            HideAllUI();
            RelockCursor();

            // Refund glyph
            try
            {
                // Each step checks for null, so a missing player, prefab or ItemDrop skips the
                // refund without a message.
                if (Player.m_localPlayer != null)
                {
                    var prefab = PrefabManager.Instance.GetPrefab("MessageGlyph");
                    if (prefab != null)
                    {
                        var itemDrop = prefab.GetComponent<ItemDrop>();
                        if (itemDrop != null)
                        {
                            var itemData = itemDrop.m_itemData.Clone();
                            // The stack is set to 1 so one glyph is added.
                            itemData.m_stack = 1;
                            Player.m_localPlayer.GetInventory().AddItem(itemData);
                            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Message cancelled, glyph returned");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed refund is only logged; the player sees no notice.
                VikingMessagesPlugin.Log?.LogWarning($"Could not refund glyph: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends an appraise (true) or disparage (false) vote on the message in the reader and, if
        /// MessageManagerAlt accepts it, shows the new reputation and a centre-screen notice.
        /// </summary>
        private void VoteOnCurrentMessage(bool isPositive)
        {
            // No id means the reader was closed or opened with an empty id.
            if (string.IsNullOrEmpty(_currentMessageId))
            {
                return;
            }

            VikingMessagesPlugin.Log?.LogInfo($"Voting on {_currentMessageId}: {(isPositive ? "Appraise" : "Disparage")}");

            bool success = MessageManagerAlt.VoteMessage(_currentMessageId, isPositive);

            // When the vote is refused nothing on screen changes.
            if (success)
            {
                // The reputation is read back from the manager rather than adjusted locally, so
                // the label shows what the manager holds.
                var message = MessageManagerAlt.GetMessage(_currentMessageId);
                if (message != null && _reputationText != null)
                {
                    _reputationText.text = $"Reputation: {message.Reputation}";
                }

                string voteText = isPositive ? "Appraised!" : "Disparaged!";
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, voteText);
            }
        }

        /// <summary>
        /// Clears the id so VoteOnCurrentMessage has nothing to act on until the next ShowReadUI,
        /// then closes the panel and gives control back to the game.
        /// </summary>
        private void CloseReadUI()
        {
            _currentMessageId = null;
            HideAllUI();
            RelockCursor();
        }

        /// <summary>
        /// Hides everything and clears both mode flags, which stops Update from reading panel
        /// input; releasing blocked input and the cursor is left to RelockCursor.
        /// </summary>
        private void HideAllUI()
        {
            _createPanel?.SetActive(false);
            _readPanel?.SetActive(false);
            _backgroundOverlay?.SetActive(false);
            _isCreatingMessage = false;
            _isReadingMessage = false;
        }

        /// <summary>
        /// Undoes what ShowCreateUI and ShowReadUI did: game input unblocked, cursor locked and
        /// hidden; called after HideAllUI whenever a panel closes through its own controls.
        /// </summary>
        private void RelockCursor()
        {
            GUIManager.BlockInput(false);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>
        /// True while either panel is in use.
        /// </summary>
        public bool IsUIOpen => _isCreatingMessage || _isReadingMessage;

        #endregion
    }
}
