/*
 * Shows a toggleable reputation leaderboard panel and gives the local player a status effect while
 * they rank in the top three. ShowLeaderboard and CloseLeaderboard share the static _leaderboardUI
 * reference and the _isVisible flag, and Update calls them on F7 and Escape key presses. Building
 * a panel first tries Jotunn's GUIManager wood panel, falls back to a hand-built overlay canvas,
 * and then fills rows from MessageManagerAlt.GetLeaderboard. CheckAndApplyBuffs compares the
 * player's top-three status with the cached _hasCarryBuff flag and calls ApplyBuffs or
 * RemoveBuffs, which add or remove an SE_Stats effect found by the stable hash of BUFF_NAME.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace VikingMessages
{
    /// <summary>
    /// All state is static, so every caller shares one panel and one set of buff flags.
    /// </summary>
    public static class LeaderboardManager
    {
        /// <summary>
        /// Holds the panel's root while it exists and is null otherwise; ShowLeaderboard uses null
        /// to choose between opening and closing. The null-forgiving initializer only silences
        /// nullable warnings, so the field starts as null.
        /// </summary>
        private static GameObject _leaderboardUI = null!;
        /// <summary>
        /// Kept apart from _leaderboardUI; Update reads it to decide whether Escape and F7 should
        /// close the panel.
        /// </summary>
        private static bool _isVisible = false;
        /// <summary>
        /// ApplyBuffs sets these flags together and RemoveBuffs clears them together; they record
        /// what this class last applied, not the effects the player currently has.
        /// </summary>
        private static bool _hasStealthBuff = false;
        private static bool _hasCarryBuff = false;
        
        /// <summary>
        /// Serves as the carry weight the buff adds and also, in CreateLeaderboardUI, as the panel
        /// width, with a height 50 larger, giving 500 by 550.
        /// </summary>
        public const float CARRY_WEIGHT_BONUS = 500.0f;
        
        /// <summary>
        /// Holds the last SE_Stats that ApplyBuffs created, and is reset to null by RemoveBuffs.
        /// </summary>
        private static SE_Stats? _reputationBuff = null;
        /// <summary>
        /// Set as the effect's name; its GetStableHashCode value is the key used for every SEMan
        /// lookup and removal here.
        /// </summary>
        private const string BUFF_NAME = "SE_ReputationTop3";
        
        /// <summary>
        /// Works as a toggle: if a panel already exists it closes it and does not build a second
        /// one. Input stays blocked through GUIManager until CloseLeaderboard releases it.
        /// </summary>
        public static void ShowLeaderboard()
        {
            if (_leaderboardUI != null)
            {
                CloseLeaderboard();
                return;
            }
            
            CreateLeaderboardUI();
            _isVisible = true;
            
            GUIManager.BlockInput(true);
        }
        
        /// <summary>
        /// Can run with no panel open; it still clears _isVisible and unblocks input.
        /// </summary>
        public static void CloseLeaderboard()
        {
            if (_leaderboardUI != null)
            {
                // Destroy removes the panel and its children at the end of the frame, so the
                // reference is cleared at once and the next ShowLeaderboard builds a new panel.
                UnityEngine.Object.Destroy(_leaderboardUI);
                _leaderboardUI = null!;
            }
            _isVisible = false;
            GUIManager.BlockInput(false);
        }
        
        public static bool IsVisible => _isVisible;
        
        /// <summary>
        /// Builds the panel, anchored at screen centre under CustomGUIFront with Jotunn, or with
        /// the fallback canvas when that yields nothing, and fills in content only once some panel
        /// exists.
        /// </summary>
        private static void CreateLeaderboardUI()
        {
            // Without a GUIManager instance no panel is built, and _leaderboardUI stays null.
            if (GUIManager.Instance == null)
            {
                VikingMessagesPlugin.Log?.LogWarning("GUIManager not ready");
                return;
            }
            
            try
            {
                _leaderboardUI = GUIManager.Instance.CreateWoodpanel(
                    parent: GUIManager.CustomGUIFront.transform,
                    anchorMin: new Vector2(0.5f, 0.5f),
                    anchorMax: new Vector2(0.5f, 0.5f),
                    position: new Vector2(0, 0),
                    width: CARRY_WEIGHT_BONUS,
                    height: CARRY_WEIGHT_BONUS + 50,
                    draggable: false
                );
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so control continues to the fallback
                // below.
                VikingMessagesPlugin.Log?.LogWarning($"CreateWoodpanel failed: {ex.Message}");
            }
            
            // This is also reached when CreateWoodpanel threw, because the field is still null in
            // that case: ShowLeaderboard only calls this method when no panel exists.
            if (_leaderboardUI == null)
            {
                _leaderboardUI = CreateFallbackPanel();
            }
            
            if (_leaderboardUI == null)
            {
                VikingMessagesPlugin.Log?.LogError("Failed to create leaderboard UI");
                return;
            }
            
            PopulateLeaderboardContent();
        }
        
        /// <summary>
        /// Builds a standalone overlay canvas with sortingOrder 100 and a centred 500 by 550 brown
        /// panel. The canvas is scaled against a 1920 by 1080 reference, so the panel keeps its
        /// share of the screen at other resolutions. Only the inner panel is returned and stored as
        /// _leaderboardUI.
        /// </summary>
        private static GameObject CreateFallbackPanel()
        {
            GameObject canvasObj = new GameObject("VikingMessages_LeaderboardCanvas");
            Canvas canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            
            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            
            // GraphicRaycaster lets this canvas receive pointer events, which the close button
            // needs in order to be clicked.
            canvasObj.AddComponent<GraphicRaycaster>();
            
            GameObject panelObj = new GameObject("Panel");
            panelObj.transform.SetParent(canvasObj.transform, false);
            RectTransform rect = panelObj.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(500, 550);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            
            Image bg = panelObj.AddComponent<Image>();
            bg.color = new Color(0.18f, 0.12f, 0.08f, 0.97f);
            
            CreateBorderFrame(panelObj.transform, new Vector2(500, 550));
            
            return panelObj;
        }
        
        /// <summary>
        /// Adds two centred plates slightly larger than size, 8 and 4 units larger in each
        /// dimension (508 by 558 and 504 by 554 for a 500 by 550 panel). It also adds two thin bars
        /// placed 25 units inside the top and bottom edges.
        /// </summary>
        private static void CreateBorderFrame(Transform parent, Vector2 size)
        {
            GameObject outerBorder = new GameObject("OuterBorder");
            outerBorder.transform.SetParent(parent, false);
            Image outerImage = outerBorder.AddComponent<Image>();
            outerImage.color = new Color(0.6f, 0.45f, 0.2f);
            RectTransform outerRect = outerBorder.GetComponent<RectTransform>();
            outerRect.sizeDelta = new Vector2(size.x + 8, size.y + 8);
            outerRect.anchoredPosition = Vector2.zero;
            // Moving this plate to the first sibling slot makes it draw before every other child
            // of the panel.
            outerBorder.transform.SetAsFirstSibling();
            
            GameObject innerBorder = new GameObject("InnerBorder");
            innerBorder.transform.SetParent(parent, false);
            Image innerImage = innerBorder.AddComponent<Image>();
            innerImage.color = new Color(0.1f, 0.07f, 0.04f);
            RectTransform innerRect = innerBorder.GetComponent<RectTransform>();
            innerRect.sizeDelta = new Vector2(size.x + 4, size.y + 4);
            innerRect.anchoredPosition = Vector2.zero;
            // Index 1 puts this plate right after the outer plate, so it draws over that plate and
            // leaves a 2-unit rim of the outer colour showing on each side.
            innerBorder.transform.SetSiblingIndex(1);
            
            GameObject topBar = new GameObject("TopBar");
            topBar.transform.SetParent(parent, false);
            Image topImage = topBar.AddComponent<Image>();
            topImage.color = new Color(0.5f, 0.38f, 0.18f);
            RectTransform topRect = topBar.GetComponent<RectTransform>();
            // The bars are 40 units narrower than the panel, for example 460 wide on a 500-wide
            // panel.
            topRect.sizeDelta = new Vector2(size.x - 40, 4);
            topRect.anchorMin = new Vector2(0.5f, 1f);
            topRect.anchorMax = new Vector2(0.5f, 1f);
            topRect.anchoredPosition = new Vector2(0, -25);
            
            GameObject bottomBar = new GameObject("BottomBar");
            bottomBar.transform.SetParent(parent, false);
            Image bottomImage = bottomBar.AddComponent<Image>();
            bottomImage.color = new Color(0.5f, 0.38f, 0.18f);
            RectTransform bottomRect = bottomBar.GetComponent<RectTransform>();
            bottomRect.sizeDelta = new Vector2(size.x - 40, 4);
            bottomRect.anchorMin = new Vector2(0.5f, 0f);
            bottomRect.anchorMax = new Vector2(0.5f, 0f);
            bottomRect.anchoredPosition = new Vector2(0, 25);
        }
        
        /// <summary>
        /// Lays out the title, subtitle, key hint, column headers and a divider, then one row per
        /// leaderboard entry. Everything is positioned by offsets from the panel's top centre,
        /// except the top-three notice and the close button, which are offset from the bottom
        /// centre.
        /// </summary>
        private static void PopulateLeaderboardContent()
        {
            GUIManager guiManager = GUIManager.Instance;
            Font? titleFont = guiManager?.AveriaSerifBold;
            Font? bodyFont = guiManager?.AveriaSerif;
            // When GUIManager is missing, both fonts stay null, CreateStyledText then uses
            // built-in Arial, and this fixed orange is used.
            Color valheimOrange = guiManager?.ValheimOrange ?? new Color(1f, 0.64f, 0.1f);
            
            CreateStyledText(_leaderboardUI.transform, "Reputation Leaderboard", 
                new Vector2(0, -40), 28, valheimOrange, titleFont, TextAnchor.MiddleCenter, true);
            
            CreateStyledText(_leaderboardUI.transform, "Top 3 players gain +100% Stamina Regen & +500 Carry Weight", 
                new Vector2(0, -75), 14, new Color(0.85f, 0.8f, 0.65f), bodyFont, TextAnchor.MiddleCenter, true);
            
            CreateStyledText(_leaderboardUI.transform, "[F7] Toggle", 
                new Vector2(0, -95), 12, new Color(0.6f, 0.55f, 0.4f), bodyFont, TextAnchor.MiddleCenter, false);
            
            // The header x offsets of -180, -50 and 140 match the row offsets below, so each cell
            // sits under its header.
            CreateStyledText(_leaderboardUI.transform, "Rank", 
                new Vector2(-180, -130), 16, valheimOrange, titleFont, TextAnchor.MiddleCenter, true, false, 60);
            
            CreateStyledText(_leaderboardUI.transform, "Player", 
                new Vector2(-50, -130), 16, valheimOrange, titleFont, TextAnchor.MiddleLeft, true, false, 150);
            
            CreateStyledText(_leaderboardUI.transform, "Reputation", 
                new Vector2(140, -130), 16, valheimOrange, titleFont, TextAnchor.MiddleCenter, true, false, 100);
            
            CreateDividerLine(_leaderboardUI.transform, new Vector2(0, -150), 420);
            
            // Entries appear in the order GetLeaderboard returns them, and the rank shown is the
            // entry's position in that list.
            List<PlayerReputation> leaderboard = MessageManagerAlt.GetLeaderboard();
            // Rows start 25 units below the divider at -150 and move down 32 units each.
            float yPos = -175;
            int rank = 1;
            
            // At most 9 rows are shown. The last row lands at -175 - 8*32 = -431, clear of the
            // top-three notice and the close button near the panel bottom.
            foreach (var player in leaderboard.Take(9))
            {
                // Ranks 1 to 3 get a highlight strip and gold, silver or bronze text; every later
                // rank uses a pale beige.
                bool isTopThree = rank <= 3;
                Color rankColor = isTopThree ? GetRankColor(rank) : new Color(0.9f, 0.85f, 0.7f);
                
                if (isTopThree)
                {
                    CreateRowHighlight(_leaderboardUI.transform, new Vector2(0, yPos), rankColor);
                }
                
                string rankDisplay = GetRankDisplay(rank);
                CreateStyledText(_leaderboardUI.transform, rankDisplay, 
                    new Vector2(-180, yPos), 16, rankColor, titleFont, TextAnchor.MiddleCenter, true, false, 60);
                
                string displayName = player.PlayerName ?? "Unknown";
                // A null name has already become "Unknown"; empty or whitespace-only names are
                // shown as "Anonymous".
                if (string.IsNullOrEmpty(displayName) || string.IsNullOrWhiteSpace(displayName))
                {
                    displayName = "Anonymous";
                }
                // Names longer than 18 characters are cut to 15 characters plus "...", so a
                // 20-character name shows as 18 characters; a name of exactly 18 stays whole.
                if (displayName.Length > 18) displayName = displayName.Substring(0, 15) + "...";
                
                VikingMessagesPlugin.Log?.LogInfo($"Leaderboard display: rank={rank}, name='{displayName}', rep={player.TotalReputation}");
                
                CreateStyledText(_leaderboardUI.transform, displayName, 
                    new Vector2(-50, yPos), 15, rankColor, bodyFont, TextAnchor.MiddleLeft, true, false, 150);
                
                CreateStyledText(_leaderboardUI.transform, player.TotalReputation.ToString(), 
                    new Vector2(140, yPos), 16, rankColor, titleFont, TextAnchor.MiddleCenter, true, false, 100);
                
                yPos -= 32;
                rank++;
            }
            
            // An empty list produces no rows, so two hint lines fill the row area instead.
            if (leaderboard.Count == 0)
            {
                CreateStyledText(_leaderboardUI.transform, "No reputation data yet!", 
                    new Vector2(0, -220), 18, new Color(0.75f, 0.7f, 0.55f), titleFont, TextAnchor.MiddleCenter, true);
                
                CreateStyledText(_leaderboardUI.transform, "Place messages and earn votes to appear here.", 
                    new Vector2(0, -255), 14, new Color(0.6f, 0.55f, 0.45f), bodyFont, TextAnchor.MiddleCenter, true);
            }
            
            // The notice is bottom-anchored at y 80, which puts it above the close button at y 45.
            if (Player.m_localPlayer != null)
            {
                long localId = Player.m_localPlayer.GetPlayerID();
                // Standing is read from MessageManagerAlt here rather than from _hasCarryBuff, so
                // the notice follows the current leaderboard result.
                if (MessageManagerAlt.IsPlayerInTop3(localId))
                {
                    CreateStyledText(_leaderboardUI.transform, "★ You are in the Top 3! Buffs Active ★", 
                        new Vector2(0, 80), 16, new Color(0.4f, 1f, 0.4f), titleFont, TextAnchor.MiddleCenter, true, true);
                }
            }
            
            // The close button is added last, so it is the final child and draws over everything
            // else.
            CreateCloseButton(_leaderboardUI.transform);
        }
        
        /// <summary>
        /// Creates a 30-unit-tall Text of the given width, anchored at the parent's top centre, or
        /// at its bottom centre when bottomAnchor is set; position is the offset from that anchor.
        /// Overflow is allowed both ways, so text longer than width is neither clipped nor wrapped.
        /// The object name takes at most the first 10 characters, for example "Text_Reputation" for
        /// "Reputation Leaderboard" and "Text_Rank" for "Rank".
        /// </summary>
        private static void CreateStyledText(Transform parent, string text, Vector2 position, int fontSize, 
            Color color, Font? font, TextAnchor alignment, bool outline, bool bottomAnchor = false, float width = 400)
        {
            GameObject textObj = new GameObject("Text_" + text.Substring(0, Math.Min(10, text.Length)));
            textObj.transform.SetParent(parent, false);
            Text textComp = textObj.AddComponent<Text>();
            textComp.text = text;
            textComp.font = font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            textComp.fontSize = fontSize;
            textComp.color = color;
            textComp.alignment = alignment;
            textComp.horizontalOverflow = HorizontalWrapMode.Overflow;
            textComp.verticalOverflow = VerticalWrapMode.Overflow;
            
            RectTransform rect = textObj.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(width, 30);
            if (bottomAnchor)
            {
                rect.anchorMin = new Vector2(0.5f, 0);
                rect.anchorMax = new Vector2(0.5f, 0);
            }
            else
            {
                rect.anchorMin = new Vector2(0.5f, 1);
                rect.anchorMax = new Vector2(0.5f, 1);
            }
            rect.anchoredPosition = position;
            
            if (outline)
            {
                // The Outline component draws black copies of the glyphs offset by one unit, which
                // outlines the text.
                Outline textOutline = textObj.AddComponent<Outline>();
                textOutline.effectColor = Color.black;
                textOutline.effectDistance = new Vector2(1, -1);
            }
        }
        
        /// <summary>
        /// Draws a 2-unit-tall bar of the given width, anchored at top centre like the rows.
        /// </summary>
        private static void CreateDividerLine(Transform parent, Vector2 position, float width)
        {
            GameObject line = new GameObject("Divider");
            line.transform.SetParent(parent, false);
            Image lineImage = line.AddComponent<Image>();
            lineImage.color = new Color(0.5f, 0.4f, 0.25f);
            RectTransform rect = line.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(width, 2);
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.anchoredPosition = position;
        }
        
        /// <summary>
        /// Tints the strip with a dimmed, translucent version of the rank colour: red and green are
        /// scaled by 0.25, blue by 0.15, and alpha is 0.4. For example, gold (1, 0.84, 0) becomes
        /// about (0.25, 0.21, 0).
        /// </summary>
        private static void CreateRowHighlight(Transform parent, Vector2 position, Color baseColor)
        {
            GameObject highlight = new GameObject("RowHighlight");
            highlight.transform.SetParent(parent, false);
            Image image = highlight.AddComponent<Image>();
            image.color = new Color(baseColor.r * 0.25f, baseColor.g * 0.25f, baseColor.b * 0.15f, 0.4f);
            RectTransform rect = highlight.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(420, 28);
            rect.anchorMin = new Vector2(0.5f, 1);
            rect.anchorMax = new Vector2(0.5f, 1);
            rect.anchoredPosition = position;
            // Moving the strip to index 3 places it ahead of the headers and earlier texts in the
            // child list, so those texts and the row text added after it draw on top of the strip.
            highlight.transform.SetSiblingIndex(3);
        }
        
        /// <summary>
        /// Prefers a Jotunn styled button 45 units above the bottom centre. If GUIManager is
        /// missing, the call throws, or it returns null, an equivalent 140 by 45 button is built by
        /// hand. Both paths connect a click to CloseLeaderboard.
        /// </summary>
        private static void CreateCloseButton(Transform parent)
        {
            GUIManager guiManager = GUIManager.Instance;
            if (guiManager != null)
            {
                try
                {
                    GameObject buttonObj = guiManager.CreateButton(
                        text: "Close",
                        parent: parent,
                        anchorMin: new Vector2(0.5f, 0),
                        anchorMax: new Vector2(0.5f, 0),
                        position: new Vector2(0, 45),
                        width: 140,
                        height: 45
                    );
                    
                    if (buttonObj != null)
                    {
                        Button? btn = buttonObj.GetComponent<Button>();
                        btn?.onClick.AddListener(CloseLeaderboard);
                        // Returning here skips the hand-built button below.
                        return;
                    }
                }
                catch { }
            }
            
            GameObject closeBtn = new GameObject("CloseButton");
            closeBtn.transform.SetParent(parent, false);
            
            Image btnBg = closeBtn.AddComponent<Image>();
            btnBg.color = new Color(0.35f, 0.25f, 0.15f);
            
            RectTransform rect = closeBtn.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(140, 45);
            rect.anchorMin = new Vector2(0.5f, 0);
            rect.anchorMax = new Vector2(0.5f, 0);
            rect.anchoredPosition = new Vector2(0, 45);
            
            Button closeButton = closeBtn.AddComponent<Button>();
            closeButton.targetGraphic = btnBg;
            
            // ColorBlock is a struct, so it is copied, changed and assigned back; editing the copy
            // alone would have no effect.
            ColorBlock colors = closeButton.colors;
            colors.normalColor = new Color(0.35f, 0.25f, 0.15f);
            colors.highlightedColor = new Color(0.45f, 0.35f, 0.2f);
            colors.pressedColor = new Color(0.25f, 0.18f, 0.1f);
            closeButton.colors = colors;
            
            closeButton.onClick.AddListener(CloseLeaderboard);
            
            GameObject border = new GameObject("Border");
            border.transform.SetParent(closeBtn.transform, false);
            Image borderImage = border.AddComponent<Image>();
            borderImage.color = new Color(0.55f, 0.42f, 0.22f);
            RectTransform borderRect = border.GetComponent<RectTransform>();
            // The border is 4 units larger than the button (144 by 49), leaving a 2-unit rim, and
            // it is moved to the first slot so it draws before the label.
            borderRect.sizeDelta = new Vector2(144, 49);
            borderRect.anchoredPosition = Vector2.zero;
            border.transform.SetAsFirstSibling();
            
            GameObject btnTextObj = new GameObject("Text");
            btnTextObj.transform.SetParent(closeBtn.transform, false);
            Text btnText = btnTextObj.AddComponent<Text>();
            btnText.text = "Close";
            // guiManager can be null on this path, in which case the font falls back to Arial.
            btnText.font = guiManager?.AveriaSerifBold ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            btnText.fontSize = 18;
            btnText.color = new Color(1f, 0.9f, 0.7f);
            btnText.alignment = TextAnchor.MiddleCenter;
            
            RectTransform textRect = btnTextObj.GetComponent<RectTransform>();
            textRect.sizeDelta = new Vector2(140, 45);
            textRect.anchoredPosition = Vector2.zero;
            
            Outline textOutline = btnTextObj.AddComponent<Outline>();
            textOutline.effectColor = Color.black;
            textOutline.effectDistance = new Vector2(1, -1);
        }
        
        /// <summary>
        /// Only ranks 1 to 3 get an ordinal suffix; other ranks show the bare number, so 4 shows as
        /// "4".
        /// </summary>
        private static string GetRankDisplay(int rank)
        {
            switch (rank)
            {
                case 1: return "1st";
                case 2: return "2nd";
                case 3: return "3rd";
                default: return rank.ToString();
            }
        }
        
        /// <summary>
        /// Returns gold, silver and bronze for ranks 1 to 3. PopulateLeaderboardContent only calls
        /// this for those ranks and picks its own colour for the rest.
        /// </summary>
        private static Color GetRankColor(int rank)
        {
            switch (rank)
            {
                case 1: return new Color(1f, 0.84f, 0f);
                case 2: return new Color(0.78f, 0.78f, 0.8f);
                case 3: return new Color(0.85f, 0.55f, 0.25f);
                default: return Color.white;
            }
        }
        
        /// <summary>
        /// Applies or removes the buff only on a change in top-three status, or when the effect is
        /// missing from the current player, so repeated calls do not re-add the effect or repeat
        /// the message.
        /// </summary>
        public static void CheckAndApplyBuffs()
        {
            // Without a local player nothing changes, including the cached flags.
            if (Player.m_localPlayer == null) return;
            
            long localId = Player.m_localPlayer.GetPlayerID();
            bool shouldHave = MessageManagerAlt.IsPlayerInTop3(localId);
            
            VikingMessagesPlugin.Log?.LogInfo($"CheckAndApplyBuffs: localId={localId}, shouldHave={shouldHave}, hasCarry={_hasCarryBuff}");
            
            // The second test re-applies the buff when the flag is set but the effect is no longer
            // in the player's SEMan; a null SEMan also counts as missing.
            if (shouldHave && (!_hasCarryBuff || Player.m_localPlayer.GetSEMan()?.GetStatusEffect(BUFF_NAME.GetStableHashCode()) == null))
            {
                ApplyBuffs();
            }
            else if (!shouldHave && _hasCarryBuff)
            {
                RemoveBuffs();
            }
        }
        
        /// <summary>
        /// Sets both flags before touching the SEMan, so they stay set even if building the effect
        /// throws. Any existing copy of the effect is removed first, so the player holds a single
        /// instance. The centre message is shown whether or not the effect was added.
        /// </summary>
        private static void ApplyBuffs()
        {
            if (Player.m_localPlayer == null) return;
            
            _hasCarryBuff = true;
            _hasStealthBuff = true;
            
            try
            {
                SEMan seMan = Player.m_localPlayer.GetSEMan();
                if (seMan != null)
                {
                    int buffHash = BUFF_NAME.GetStableHashCode();
                    StatusEffect existing = seMan.GetStatusEffect(buffHash);
                    if (existing != null)
                    {
                        seMan.RemoveStatusEffect(existing, false);
                    }
                    
                    // A new SE_Stats is created on each call. Its name is set to BUFF_NAME, so
                    // lookups by BUFF_NAME's stable hash can find it.
                    SE_Stats buff = ScriptableObject.CreateInstance<SE_Stats>();
                    buff.name = BUFF_NAME;
                    buff.m_name = "Reputation Champion";
                    buff.m_tooltip = "Top 3 Reputation Bonus:\n• +500 Carry Weight\n• +100% Stamina Regeneration";
                    
                    // The icon lookup has its own try, so a failure there still lets the stats
                    // below be set and the effect added.
                    try
                    {
                        // Candidates are tried in order, and the first prefab with at least one
                        // icon supplies it. If none has one, the Rested effect's icon is used; if
                        // that is missing too, the buff has no icon.
                        string[] thunderPrefabNames = { "Thunderstone", "DragonTear", "SurtlingCore", "Coins", "Ruby" };
                        foreach (var itemName in thunderPrefabNames)
                        {
                            GameObject itemPrefab = ObjectDB.instance?.GetItemPrefab(itemName);
                            if (itemPrefab != null)
                            {
                                ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
                                if (itemDrop != null && itemDrop.m_itemData?.m_shared?.m_icons != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0)
                                {
                                    buff.m_icon = itemDrop.m_itemData.m_shared.m_icons[0];
                                    VikingMessagesPlugin.Log?.LogInfo($"Using icon from {itemName}");
                                    break;
                                }
                            }
                        }
                        
                        if (buff.m_icon == null)
                        {
                            StatusEffect? restedEffect = ObjectDB.instance?.GetStatusEffect("Rested".GetStableHashCode());
                            if (restedEffect != null && restedEffect.m_icon != null)
                            {
                                buff.m_icon = restedEffect.m_icon;
                            }
                        }
                    }
                    catch
                    {
                    }
                    
                    buff.m_addMaxCarryWeight = CARRY_WEIGHT_BONUS;
                    // A multiplier of 2.0 doubles stamina regeneration, which is the +100% stated
                    // in the tooltip.
                    buff.m_staminaRegenMultiplier = 2.0f;
                    // A ttl of 0 means the effect does not expire, so it stays until it is removed
                    // by hash here or in RemoveBuffs.
                    buff.m_ttl = 0;
                    
                    seMan.AddStatusEffect(buff, false, 0, 0f);
                    _reputationBuff = buff;
                    VikingMessagesPlugin.Log?.LogInfo($"Top 3 buffs applied via StatusEffect (hash={buffHash}): +500 carry, +100% stamina regen");
                }
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogWarning($"Failed to apply StatusEffect buff: {ex.Message}");
            }
            
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, 
                "<color=yellow>Top 3 Reputation Bonus Active!</color>\n+500 Carry Weight & +100% Stamina Regen", 0, null);
        }
        
        /// <summary>
        /// Removes the effect by hash if it is present, then clears all cached flags even when the
        /// removal threw, and tells the player.
        /// </summary>
        private static void RemoveBuffs()
        {
            if (Player.m_localPlayer == null) return;
            
            try
            {
                SEMan seMan = Player.m_localPlayer.GetSEMan();
                if (seMan != null)
                {
                    int buffHash = BUFF_NAME.GetStableHashCode();
                    StatusEffect existing = seMan.GetStatusEffect(buffHash);
                    if (existing != null)
                    {
                        seMan.RemoveStatusEffect(existing, false);
                    }
                }
            }
            catch (Exception ex)
            {
                VikingMessagesPlugin.Log?.LogWarning($"Failed to remove buff: {ex.Message}");
            }
            
            _hasCarryBuff = false;
            _hasStealthBuff = false;
            _reputationBuff = null;
            
            VikingMessagesPlugin.Log?.LogInfo("Top 3 buffs removed");
            
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, 
                "<color=#888888>Reputation Bonus Removed</color>", 0, null);
        }
        
        public static bool HasStealthBuff() => _hasStealthBuff;
        /// <summary>
        /// Returns 500 while the cached carry flag is set and 0 otherwise, whether or not the
        /// status effect is still on the player.
        /// </summary>
        public static float GetCarryWeightBonus() => _hasCarryBuff ? CARRY_WEIGHT_BONUS : 0f;
        
        /// <summary>
        /// Key polling uses GetKeyDown, which reports only the frame a key went down, so this must
        /// run every frame to catch presses.
        /// </summary>
        public static void Update()
        {
            // Escape closes the panel only while it is open. F7 toggles the panel, but opening is
            // refused when there is no local player or when the inventory, menu or console is
            // showing.
            if (_isVisible && Input.GetKeyDown(KeyCode.Escape))
            {
                CloseLeaderboard();
            }
            else if (Input.GetKeyDown(KeyCode.F7))
            {
                if (_isVisible)
                {
                    CloseLeaderboard();
                }
                else if (Player.m_localPlayer != null && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible())
                {
                    ShowLeaderboard();
                }
            }
        }
    }
}
