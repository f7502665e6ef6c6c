/*
 * Draws every screen of the game with Unity's immediate-mode GUI and turns keyboard and gamepad
 * focus into the same actions that mouse clicks trigger. Update moves a shared focus index and
 * calls Activate. OnGUI picks one screen from the Game's mode and title step, highlights the
 * widget whose index equals that focus, and calls the same Game methods when a widget is clicked.
 * Everything is laid out on a fixed 1600x900 canvas from a few primitives: tinted white
 * rectangles, strip-based gradients, discs, and text through one reused style. Awake must run
 * before OnGUI, because it resolves the Game, the font and the art that every later frame reads.
 */
using UnityEngine;

namespace Jalrotec {
 public class GameHUD : MonoBehaviour {
  /// <summary>
  /// focused is the index of the highlighted widget on the current screen and goes back to zero
  /// whenever the mode changes; nextMove is the unscaled time before which stick input cannot move
  /// it again; previous holds the mode seen in the last Update so a change can be detected.
  /// </summary>
  Game g; Font font; Texture2D white; GUIStyle textStyle, buttonStyle; int focused; float nextMove; GameMode previous;
  Texture2D titleArt; Texture2D[] plates; public bool FontIsBundled { get; private set; }
  /// <summary>
  /// Returns null for a missing array, an index outside it, or a slot whose texture did not load,
  /// so callers need one null check before falling back to a flat fill.
  /// </summary>
  Texture2D Plate(int i) { return plates != null && i >= 0 && i < plates.Length ? plates[i] : null; }
  readonly Color ink = new Color(.032f, .04f, .055f, 0.96f), panel = new Color(.052f, .06f, .075f, .93f);
  readonly Color parchment = new Color(.91f, .88f, .8f), muted = new Color(.56f, .59f, .6f), gold = new Color(.76f, .58f, .32f), red = new Color(.64f, .17f, .18f);
  void Awake() {
   // FontIsBundled is true only when the font resource itself loaded; the OS fallback below does
   // not set it.
   g = GetComponent<Game>(); font = Resources.Load<Font>("Fonts/Jalrotec"); FontIsBundled = font != null;
   // Without the bundled font, fall back to an OS font that has Hangul.
   if (font == null) font = Font.CreateDynamicFontFromOSFont(new[] { "Malgun Gothic", "맑은 고딕", "Arial" }, 22);
   white = Texture2D.whiteTexture;
   titleArt = Resources.Load<Texture2D>("Art/TitleNight");
   // One slot per prologue page, numbered from 1, so slot 0 loads Prologue1; Resources.Load leaves
   // a slot null when its image is absent, and Plate then reports it as missing.
   plates = new Texture2D[GameData.Prologue.Length];
   for (int i = 0; i < plates.Length; i++) plates[i] = Resources.Load<Texture2D>("Art/Prologue" + (i + 1));
  }
  void Update() {
   // Clearing focus on every mode change keeps an index from one screen, such as 4 in the shop,
   // from pointing past the end of a screen with fewer entries.
   if (previous != g.Mode) { focused = 0; previous = g.Mode; }
   if (g.Mode == GameMode.Title) {
    if (g.TitleStep == 0) {
     // Title step 0 has three entries; Tab on a keyboard or the heavy-attack button on a pad
     // cycles through them.
     if (Input.GetKeyDown(KeyCode.Tab) || (g.Controls.UsingPad && g.LastInput.Heavy)) CycleTitleFocus();
     if (g.Controls.Confirm) ActivateFocus();
    } else if (g.Controls.Confirm) AdvanceTitleStep();
    return;
   }
   // Only these four modes have a vertical focus list here.
   if (g.Mode != GameMode.Shop && g.Mode != GameMode.Paused && g.Mode != GameMode.Victory && g.Mode != GameMode.Gallery) return;
   // Entry counts match what the screens draw: four shop rows plus the leave button, three pause
   // buttons, one victory button, and in the gallery the auto-skip toggle plus the back button, or
   // the back button alone before the prologue has been seen.
   int count = g.Mode == GameMode.Shop ? 5 : g.Mode == GameMode.Paused ? 3 : g.Mode == GameMode.Gallery && g.Save.introSeen ? 2 : 1;
   // Stick movement repeats at most every 0.25 s of unscaled time, which keeps advancing while the
   // game clock is paused; arrow keys move once per press with no throttle. Moving down from the
   // last of 5 entries gives (4 + 1) % 5 = 0, which wraps to the top.
   if (Input.GetKeyDown(KeyCode.DownArrow) || (g.LastInput.Move.z < -.5f && Time.unscaledTime > nextMove)) { focused = (focused + 1) % count; nextMove = Time.unscaledTime + .25f; }
   // Adding count before the modulo keeps the result non-negative: from entry 0 with count 5, (0 +
   // 5 - 1) % 5 = 4, the last entry.
   if (Input.GetKeyDown(KeyCode.UpArrow) || (g.LastInput.Move.z > .5f && Time.unscaledTime > nextMove)) { focused = (focused + count - 1) % count; nextMove = Time.unscaledTime + .25f; }
   if (g.Controls.Confirm) Activate(focused);
  }
  public int Focus { get { return focused; } }
  public void ResetFocus() { focused = 0; }
  /// <summary>
  /// Wraps through the three title-home entries: 0 enters the night, 1 opens the gallery, 2 quits.
  /// </summary>
  public void CycleTitleFocus() { focused = (focused + 1) % 3; g.Sound.Chime(); }
  public void ActivateFocus() { Activate(focused); }
  /// <summary>
  /// Step 1, the fighter choice, moves on to step 2, the difficulty; from any other step the run
  /// starts.
  /// </summary>
  public void AdvanceTitleStep() { if (g.TitleStep == 1) { g.TitleStep = 2; g.Sound.Chime(); } else g.StartRun(); }
  /// <summary>
  /// Maps a focus index to the action for the current mode. The on-screen widgets call the same
  /// Game methods, so keyboard, pad and mouse stay in step. In the shop, indices 0 to 3 are
  /// purchase slots and 4 leaves; in the pause menu 0 resumes, 1 restarts at the checkpoint and any
  /// other index returns to the title.
  /// </summary>
  void Activate(int id) {
   if (g.Mode == GameMode.Title) { if (id == 0) { g.TitleStep = 1; g.Sound.Chime(); } else if (id == 1) g.Mode = GameMode.Gallery; else Application.Quit(); }
   else if (g.Mode == GameMode.Shop) { if (id == 4) g.Mode = GameMode.Playing; else g.Purchase(id); }
   else if (g.Mode == GameMode.Paused) { if (id == 0) g.ResumeGame(); else if (id == 1) g.RestartCheckpoint(); else g.ReturnTitle(); }
   else if (g.Mode == GameMode.Victory) g.ReturnTitle(); else if (g.Mode == GameMode.Gallery) {
    // Once the prologue has been seen, entry 0 is the auto-skip toggle and is saved at once;
    // otherwise every entry, including the lone back button, returns to the title.
    if (g.Save.introSeen && id == 0) { g.Save.autoSkip = !g.Save.autoSkip; g.Persist(); g.Sound.Chime(); }
    else g.Mode = GameMode.Title;
   }
  }
  void OnGUI() {
   // Unity's object bool conversion also treats destroyed components as missing, so nothing draws
   // until the Game and its hero exist.
   if (!g || !g.Hero) return;
   // Logical canvas: callers pass 1600x900 and it stretches to the window.
   GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(Screen.width / 1600f, Screen.height / 900f, 1));
   // Both styles are rebuilt on each OnGUI call from the current skin. Text and Button then
   // overwrite size, colour and alignment on these shared instances before every label, so no draw
   // inherits settings from the one before it.
   textStyle = new GUIStyle(GUI.skin.label) { font = font, fontSize = 20, richText = false, wordWrap = true, normal = { textColor = parchment }, padding = new RectOffset(0, 0, 0, 0) };
   buttonStyle = new GUIStyle(textStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 21 };
   // The title, gallery and prologue screens replace the whole HUD and return early; each early
   // path still draws the demo badge last so it stays on top.
   if (g.Mode == GameMode.Title) { Title(); DemoBadge(); return; }
   if (g.Mode == GameMode.Gallery) { Gallery(); DemoBadge(); return; }
   if (g.Mode == GameMode.Prologue) { Prologue(); DemoBadge(); return; }
   // During the opening sequence only the opening overlay is drawn, plus the pause panel if
   // paused, with no world labels or heads-up panels.
   if (g.OpeningView) { Opening(); if (g.Mode == GameMode.Paused) Pause(); DemoBadge(); return; }
   WorldLabels();
   HeadsUp();
   // Overlays come after the HUD so they cover it, because later immediate-mode draws paint over
   // earlier ones.
   if (g.Mode == GameMode.Shop) Shop(); if (g.Mode == GameMode.Paused) Pause(); if (g.Mode == GameMode.Dead) Death(); if (g.Mode == GameMode.Victory) Victory();
   // Door-open and similar toasts while the hero keeps playing; the bottom
   // centre holds the action row, so this rides above it.
   if (Time.unscaledTime < g.NotificationUntil && g.Mode != GameMode.Dead && g.Mode != GameMode.Victory) { float ny = g.Mode == GameMode.Shop ? 800 : 681; Fill(370, ny, 860, 48, new Color(.035f, .042f, .06f, 0.93f)); Line(370, ny, 860, gold * .6f); Text(g.Notification, 390, ny + 12, 820, 25, 18, parchment, TextAnchor.MiddleCenter); }
   // Build marker in the same lower-right place in every state.
   DemoBadge();
  }
  void DemoBadge() {
   Fill(1248, 858, 320, 30, new Color(.045f, .026f, .035f, 0.95f));
   Border(new Rect(1248, 858, 320, 30), gold);
   // Application.version is the player's configured version string, added to the fixed label.
   Text("DEMO · CHAPTER I · v" + Application.version, 1248, 862, 320, 24, 16, gold, TextAnchor.MiddleCenter);
  }
  void Opening() {
   // fade runs from 1 to 0 between 9.3 and 9.7 seconds with a smoothstep ease. At 9.5 s the
   // clamped value is 0.5 and smoothstep keeps it at 0.5, so the letterbox bars and captions are
   // half transparent.
   float fade = 1f - Mathf.SmoothStep(0, 1, Mathf.Clamp01((g.OpeningTime - 9.3f) / .4f));
   Fill(0, 0, 1600, 64, new Color(.018f, .015f, .021f, fade)); Fill(0, 836, 1600, 64, new Color(.018f, .015f, .021f, fade));
   Text("I   옛 도시 · 붉은 달 아래", 64, 21, 900, 28, 18, new Color(parchment.r, parchment.g, parchment.b, fade), TextAnchor.MiddleLeft);
   Text(g.Controls.UsingPad ? "A  건너뛰기" : "Enter  건너뛰기", 1170, 801, 366, 26, 15, new Color(parchment.r, parchment.g, parchment.b, fade), TextAnchor.MiddleRight);
   string line = Soundscape.ArrivalText(g.OpeningTime);
   // The narration box appears only from Soundscape.NarrationStart until 9.5 s, so it is gone
   // before the letterbox fade ends.
   if (g.OpeningTime >= Soundscape.NarrationStart && g.OpeningTime < 9.5f) { Fill(250, 718, 1100, 61, new Color(.018f, .015f, .021f, 0.82f)); Text(line, 270, 735, 1060, 34, 24, parchment, TextAnchor.MiddleCenter); }
   // A dark cover drawn last fades the scene in: fully opaque at time 0, alpha 0.5 at 0.225 s, and
   // clear from 0.45 s on.
   Fill(0, 0, 1600, 900, new Color(.015f, .012f, .018f, 1f - Mathf.Clamp01(g.OpeningTime / .45f)));
  }
  void Title() {
   // Step 0 has its own full-screen layout; steps 1 and 2 share the left panel, the moonless
   // eclipse backdrop and the fighter footer drawn below.
   if (g.TitleStep == 0) { TitleHome(); return; }
   Fill(0, 0, 700, 900, new Color(.025f, .032f, .044f, .92f)); Fill(700, 0, 2, 900, new Color(.65f, .49f, .26f, .25f));
   // The eclipse group starts at x 702, just right of the 2-unit divider, and spans the remaining
   // 898 units; with the moon turned off, the position and radius arguments go unused.
   Eclipse(702, 898, 0, 0, 0, false);
   Fill(754, 44, 196, 36, new Color(.055f, .065f, .085f, 0.9f)); Text("CHAPTER I", 754, 52, 196, 22, 15, gold, TextAnchor.MiddleCenter);
   // The difficulty tag appears only on step 2, after a difficulty has been chosen.
   if (g.TitleStep == 2) { Fill(1300, 44, 196, 36, new Color(.055f, .065f, .085f, 0.9f)); Text(g.Rules.Difficulty.ToString().ToUpperInvariant(), 1300, 52, 196, 22, 14, DifficultyColor((int)g.Save.difficulty), TextAnchor.MiddleCenter); }
   // g.Selected indexes GameData.Fighters directly, so it must stay inside that array.
   FighterSpec f = GameData.Fighters[g.Selected];
   FadeDown(700, 600, 900, 140, new Color(.022f, .028f, .04f, .92f));
   Fill(700, 740, 900, 160, new Color(.022f, .028f, .04f, .92f));
   Text(f.Name, 754, 754, 420, 50, 34, parchment);
   Text(f.Discipline + "  ·  " + f.Weapon, 1020, 766, 476, 28, 17, gold, TextAnchor.MiddleRight);
   Fill(754, 814, 742, 1, Hair); Text(f.Description, 754, 828, 742, 26, 16, muted, TextAnchor.MiddleCenter);
   if (g.TitleStep == 1) { TitleFighter(); return; }
   TitleNight();
  }
  Color Hair { get { return new Color(.62f, .47f, .28f, .3f); } }
  /// <summary>
  /// Numeral supplies five marks, so any fighter or prologue index read from it must be below 5.
  /// </summary>
  static readonly string[] Numeral = { "一", "二", "三", "四", "五" };
  /// <summary>
  /// 0 gets green, 1 a pale parchment tone, and every other value red.
  /// </summary>
  static Color DifficultyColor(int d) { return d == 1 ? new Color(.84f, .82f, .74f) : d == 0 ? new Color(.66f, .85f, .68f) : new Color(.94f, .46f, .4f); }
  /// <summary>
  /// Indexed by the difficulty's integer value, so difficulties must map to 0, 1 or 2.
  /// </summary>
  static readonly string[] Grade = { "初", "常", "獄" };
  void Breadcrumb(int step) {
   string[] names = { "무도가", "난이도" };
   for (int i = 0; i < 2; i++) {
    // Step 1 lights the first crumb and step 2 the second; each crumb sits 156 units to the right
    // of the one before.
    bool current = step == i + 1;
    Text(Numeral[i] + "   " + names[i], 88 + i * 156, 58, 146, 26, 15, current ? gold : new Color(.38f, .36f, .34f));
    if (current) Fill(88 + i * 156, 86, 124, 1, gold);
   }
   Text("Esc   뒤로", 459, 58, 124, 26, 14, muted, TextAnchor.MiddleRight);
  }
  void Step(string label, Rect r, System.Action onClick) {
   // Hover is tested against the rectangle in the same logical canvas units it is drawn in, since
   // IMGUI reports the mouse through the current GUI.matrix.
   bool hover = r.Contains(Event.current.mousePosition);
   Fill(r.x, r.y, r.width, r.height, hover ? new Color(.42f, .29f, .15f, .95f) : new Color(.29f, .2f, .11f, .92f)); Border(r, gold);
   Text(label, r.x, r.y + r.height * .5f - 17, r.width, 34, 22, parchment, TextAnchor.MiddleCenter);
   // The visuals are drawn first and the button uses GUIStyle.none, so the button only supplies
   // the click area over them.
   if (GUI.Button(r, "", GUIStyle.none)) onClick();
  }
  // Same rows for fighter and difficulty—line list, not cards.
  bool ChoiceRow(Rect r, string mark, string title, string sub, Color accent, bool on) {
   bool hover = r.Contains(Event.current.mousePosition);
   // The selected row gets a 14% wash of its accent colour; an unselected row under the mouse gets
   // a faint neutral wash instead.
   if (on) Fill(r.x, r.y, r.width, r.height, new Color(accent.r, accent.g, accent.b, .14f));
   else if (hover) Fill(r.x, r.y, r.width, r.height, new Color(1, .95f, .85f, .045f));
   // The left accent bar is 4 wide and opaque when selected, and 2 wide at 36% alpha otherwise.
   Fill(r.x, r.y, on ? 4 : 2, r.height, new Color(accent.r, accent.g, accent.b, on ? 1 : .36f));
   Text(mark, r.x + 18, r.y + r.height * .5f - 20, 46, 40, on ? 27 : 21, on ? gold : new Color(.46f, .42f, .38f), TextAnchor.MiddleLeft);
   Text(title, r.x + 74, r.y + 6, r.width - 96, 28, on ? 23 : 20, on || hover ? parchment : muted);
   Text(sub, r.x + 74, r.y + 33, r.width - 96, 22, 14, on ? gold : muted);
   // Returns true on the frame the row is clicked; callers apply the choice themselves.
   return GUI.Button(r, "", GUIStyle.none);
  }
  // Small, quiet text link with an underline when focused or hovered.
  bool Quiet(string label, Rect r, bool highlighted) {
   bool hover = highlighted || r.Contains(Event.current.mousePosition);
   Text(label, r.x, r.y + 8, r.width, 26, 17, hover ? parchment : muted, TextAnchor.MiddleCenter);
   // The underline covers the middle 42% of the width, starting 29% in; for a 220-wide link that
   // is about 92 units starting about 64 in.
   if (hover) Fill(r.x + r.width * .29f, r.yMax - 7, r.width * .42f, 1, gold);
   return GUI.Button(r, "", GUIStyle.none);
  }
  // First screen: the title over the night.
  void TitleHome() {
   if (titleArt != null) {
    // The art is tinted darker with a reddish cast through GUI.color, and the old colour is
    // restored straight after so later fills are not affected.
    Color old = GUI.color; GUI.color = new Color(.58f, .47f, .49f, 1f);
    GUI.DrawTexture(new Rect(0, 0, 1600, 900), titleArt, ScaleMode.ScaleAndCrop);
    GUI.color = old;
    Fill(0, 0, 1600, 900, new Color(.03f, .008f, .014f, .42f));
    Vignette(0, 1600, new Color(.03f, .007f, .012f, .95f));
   } else {
    Fill(0, 0, 1600, 900, new Color(.031f, .012f, .019f, 1));
    // Without title art, a procedural eclipse with a moon at (1186, 196), radius 112, serves as
    // the backdrop.
    Eclipse(0, 1600, 1186, 196, 112);
   }
   Border(new Rect(670, 62, 260, 42), gold);
   Text("DEMO", 670, 66, 260, 32, 25, gold, TextAnchor.MiddleCenter);
   Text("M A R T I A L   N O C T U R N E", 400, 122, 800, 30, 16, gold, TextAnchor.MiddleCenter);
   Text("武 道 曲", 400, 176, 800, 190, 126, parchment, TextAnchor.MiddleCenter);
   Text("무 도 곡", 400, 382, 800, 42, 26, muted, TextAnchor.MiddleCenter);
   Fill(756, 442, 88, 1, gold);
   Text("붉은 달 아래, 맨몸으로 끝내는 밤.", 400, 474, 800, 44, 31, parchment, TextAnchor.MiddleCenter);
   Text("1스테이지 체험판 · 옛 도시 광장과 대성당", 400, 538, 800, 30, 18, gold, TextAnchor.MiddleCenter);
   // These mouse actions match Activate's title cases: index 0 enters step 1, index 1 opens the
   // gallery, index 2 quits. Each widget's focus argument decides which one is highlighted.
   if (Button("밤 속으로  →", new Rect(610, 616, 380, 64), focused == 0)) { g.TitleStep = 1; g.Sound.Chime(); }
   Text(g.Controls.UsingPad ? "A 선택 · Y 항목 이동" : "Enter 선택 · Tab 항목 이동", 400, 700, 800, 28, 15, muted, TextAnchor.MiddleCenter);
   Fill(610, 762, 380, 1, Hair);
   if (Quiet("기록 보관실", new Rect(580, 776, 220, 40), focused == 1)) g.Mode = GameMode.Gallery;
   if (Quiet("게임 종료", new Rect(800, 776, 220, 40), focused == 2)) Application.Quit();
  }
  void TitleFighter() {
   Breadcrumb(1);
   FighterSpec f = GameData.Fighters[g.Selected];
   Text("누가 이 밤으로 걸어 들어가는가", 88, 120, 510, 30, 18, gold);
   // The fighter's numeral uses the fighter's own colour at 85% alpha.
   Text(Numeral[g.Selected], 88, 162, 58, 66, 44, new Color(f.Color.r, f.Color.g, f.Color.b, .85f));
   Text(f.Name, 150, 158, 440, 74, 54, parchment);
   Text(f.Discipline + "   ·   " + f.Weapon, 88, 246, 510, 28, 18, gold);
   Text(f.Profile, 88, 290, 510, 62, 17, muted);
   Fill(88, 374, 495, 1, Hair);
   Text("강점", 88, 392, 80, 24, 14, gold); Text(f.Strength, 88, 418, 510, 28, 18, parchment);
   Text("약점", 88, 460, 80, 24, 14, new Color(.82f, .44f, .38f)); Text(f.Weakness, 88, 486, 510, 28, 18, parchment);
   Fill(88, 538, 495, 1, Hair);
   // Three rows, one per fighter, 62 units apart; clicking a row calls SelectCharacter, and the
   // row whose index equals g.Selected is drawn as chosen. It reads Fighters[0] to Fighters[2], so
   // the array needs at least three entries.
   for (int i = 0; i < 3; i++) { FighterSpec c = GameData.Fighters[i]; if (ChoiceRow(new Rect(88, 556 + i * 62, 495, 56), Numeral[i], c.Name, c.Discipline + "  ·  " + c.Description, c.Color, g.Selected == i)) g.SelectCharacter(i); }
   Text(g.Controls.UsingPad ? "스틱 좌우  무도가 고르기        A  결정" : "← →  무도가 고르기        Enter  결정", 88, 766, 510, 26, 15, muted);
   // The delegate runs only when Step sees a click, and it moves to difficulty selection just as
   // AdvanceTitleStep does from step 1.
   Step("결정  →", new Rect(88, 802, 495, 56), delegate { g.TitleStep = 2; g.Sound.Chime(); });
  }
  void TitleNight() {
   Breadcrumb(2);
   // mood and names are indexed by the saved difficulty, in the order 0, 1, 2.
   string[] mood = { "액션 게임이 처음이라면. 적의 공격에 붉은 예고가 뜨고,\n쓰러져도 같은 구역에서 다시 일어선다.", "설계한 그대로의 밤. 동시에 달려드는 적은 둘까지고,\n나머지는 주위를 맴돈다.", "한 번 끝내 본 사람에게. 예고는 없고 적은 더 깔린다.\n셋이 한꺼번에 달려들고 은화는 마른다." };
   string[] names = { "입문", "기준", "지옥" };
   int d = (int)g.Save.difficulty;
   Text("어떤 밤을 걸을 것인가", 88, 120, 510, 30, 18, gold);
   Text(Grade[d], 88, 160, 92, 84, 60, DifficultyColor(d));
   Text(((Difficulty)d).ToString().ToUpperInvariant(), 186, 170, 404, 44, 34, parchment);
   Text(names[d], 186, 220, 404, 30, 19, gold);
   Text(mood[d], 88, 272, 510, 60, 17, muted);
   Fill(88, 354, 495, 1, Hair);
   Text(g.Rules.Description, 88, 372, 510, 28, 17, parchment);
   Fill(88, 418, 495, 1, Hair);
   for (int i = 0; i < 3; i++) {
    // Each row asks StageRules for that difficulty's own rules, so the comparison shows without
    // changing the current choice; a health scale of 1.25 prints as 125%.
    DifficultyRules rule = StageRules.For((Difficulty)i);
    if (ChoiceRow(new Rect(88, 438 + i * 62, 495, 56), Grade[i], ((Difficulty)i).ToString().ToUpperInvariant() + "   " + names[i], "적 체력 " + Mathf.RoundToInt(rule.EnemyHealthScale * 100) + "%  ·  피해 " + Mathf.RoundToInt(rule.EnemyDamageScale * 100) + "%  ·  협공 " + rule.AttackTokens + "명", DifficultyColor(i), d == i)) g.SelectDifficulty(i);
   }
   Text(GameData.Fighters[g.Selected].Name + "  ·  새 게임: 은화 0 · 기술 미해금", 88, 636, 510, 26, 15, muted);
   Text(g.Controls.UsingPad ? "스틱 좌우  난이도 고르기        A  시작" : "← →  난이도 고르기        Enter  시작", 88, 766, 510, 26, 15, muted);
   // Clicking starts the run directly, the same as Confirm on step 2.
   Step("밤 속으로  →", new Rect(88, 802, 495, 56), delegate { g.StartRun(); });
  }
  /// <summary>
  /// Draws inside a GUI group from x to x + w, so the moon and band coordinates are relative to
  /// that group and anything outside it is clipped.
  /// </summary>
  void Eclipse(float x, float w, float mx, float my, float r, bool moon = true) {
   GUI.BeginGroup(new Rect(x, 0, w, 900));
   // Unscaled time keeps the bands drifting while the game clock is paused or slowed. Band i
   // crosses at .021 + i * .0075 of its sweep per second, so band 0 takes about 48 s and band 6
   // about 15 s, and its alpha swings between .009 and .039.
   float t = Time.unscaledTime;
   // The moon is five discs: three wide translucent halos, the body at alpha 0.8, and a darker
   // disc shifted up and left by 0.3 and 0.24 of the radius over part of it.
   if (moon) { Disc(mx, my, r * 2.5f, new Color(.44f, .06f, .05f, .055f)); Disc(mx, my, r * 1.7f, new Color(.52f, .08f, .06f, .075f)); Disc(mx, my, r * 1.2f, new Color(.58f, .1f, .07f, .1f)); Disc(mx, my, r, new Color(.4f, .075f, .065f, .8f)); Disc(mx - r * .3f, my - r * .24f, r * .86f, new Color(.13f, .035f, .045f, .55f)); }
   // Each of the seven 520-wide bands sweeps from -520 to w + 340, so it enters and leaves fully
   // outside the group. Speed and phase differ per index so they never move in step.
   for (int i = 0; i < 7; i++) { float bandX = Mathf.Repeat(t * (.021f + i * .0075f) + i * .37f, 1) * (w + 860) - 520; float a = .024f + .015f * Mathf.Sin(t * .35f + i * 1.9f); Band(bandX, 142 + i * 72, 520, 34 + i * 12, new Color(.62f, .27f, .25f, Mathf.Max(0, a))); }
   // The vignette comes after EndGroup but uses the same x and w, so it darkens all four edges of
   // this backdrop over the bands.
   GUI.EndGroup(); Vignette(x, w, new Color(.048f, .011f, .017f, .9f)); }
  /// <summary>
  /// Darkens the edges of an area: 164 units at the top, 152 at the bottom and 176 on each side,
  /// all inside its own group.
  /// </summary>
  void Vignette(float x, float w, Color murk) {
   GUI.BeginGroup(new Rect(x, 0, w, 900));
   FadeUp(0, 0, w, 164, murk); FadeDown(0, 748, w, 152, murk);
   FadeSide(0, 0, 176, 900, murk, true); FadeSide(w - 176, 0, 176, 900, murk, false);
   GUI.EndGroup();
  }
  void HeadsUp() {
   // The player panel sits at the upper left; its 4-unit edge stripe uses the fighter's colour.
   Player p = g.Hero; Fill(32, 30, 375, 147, panel); Fill(32, 30, 4, 147, p.Spec.Color);
   Text(p.Spec.Name, 55, 46, 210, 32, 25, parchment);
   Text(g.Rules.Difficulty.ToString().ToUpperInvariant(), 291, 50, 90, 22, 13, gold, TextAnchor.MiddleRight);
   // Bar clamps the ratio, and the health number rounds up, so a hero with 0.3 HP shows 1 rather
   // than 0.
   Bar(new Rect(55, 91, 326, 13), p.HP / p.MaxHP, red); Text("체력", 55, 109, 60, 23, 13, muted); Text(Mathf.CeilToInt(p.HP) + " / " + p.MaxHP, 252, 109, 130, 23, 13, parchment, TextAnchor.MiddleRight);
   // The qi bar treats 100 as full, and the number rounds down.
   Bar(new Rect(55, 143, 326, 5), p.Qi / 100, p.Spec.Color); Text("기  " + Mathf.FloorToInt(p.Qi), 55, 152, 130, 20, 12, muted);
   Text("은화  " + g.Save.silver, 235, 152, 148, 20, 12, gold, TextAnchor.MiddleRight);
   // Poison is a timed state: it gets its own short band and clock, so its end is visible too.
   if (p.PoisonRemaining > 0) {
    Fill(32, 184, 375, 53, panel);
    // The poison bar is full at 5 seconds left; longer poison shows a full bar until it drops
    // below 5.
    Bar(new Rect(55, 224, 326, 3), p.PoisonRemaining / 5f, Player.PoisonColor);
    Text("중독  " + Mathf.CeilToInt(p.PoisonRemaining) + "초  ·  포션으로 해독", 55, 194, 326, 23, 15, Player.PoisonColor); }
   // Each active buff gets its own row with a countdown bar.
   float buffY = p.PoisonRemaining > 0 ? 245 : 184;
   // A local function that closes over buffY: each call draws one 46-high row and moves buffY down
   // 52, so badges stack in call order. Bar clamps left / total, so a value above total shows a
   // full bar.
   void Badge(string label, float left, float total, Color color) {
    Fill(32, buffY, 375, 46, panel);
    Text(label, 55, buffY + 5, 264, 26, 15, color);
    Text(left.ToString("F1") + "초", 319, buffY + 5, 62, 26, 15, color, TextAnchor.MiddleRight);
    Bar(new Rect(55, buffY + 36, 326, 3), left / total, color);
    buffY += 52;
   }
   // Rows appear in this order: Counter, Buff, ChargeReady, glide, then the weave row. Each total
   // is the full duration its bar measures, so a counter with 0.7 s left out of 1.4 fills half.
   Color cyan = new Color(.45f, .85f, 1); if (p.Counter > 0) Badge("흘리기 · 반격 가능", p.Counter, 1.4f, cyan);
   if (p.Buff > 0) Badge("목검 강화 · 공격력·리치↑", p.Buff, 8f, gold);
   if (p.ChargeReady > 0) Badge("콤보 차지 · 강공격 홀드", p.ChargeReady, 8f, gold);
   if (p.GlideRemaining > 0) Badge("활공 · 방향 조절 가능", p.GlideRemaining, 1.4f, cyan);
   // The weave row exists only for character index 2 with at least two skill levels. Active time
   // comes before cooldown, and with neither a one-line ready row is shown.
   if (p.Character == 2 && p.SkillLevel >= 2) {
    if (p.WeaveRemaining > 0) Badge("위빙 카운터 · 반격 가능", p.WeaveRemaining, .3f, cyan);
    else if (p.WeaveCooldown > 0) Badge("위빙 카운터 · 재사용 대기", p.WeaveCooldown, 4f, muted);
    // Ready: a single line, no countdown.
    else { Fill(32, buffY, 375, 38, panel); Text("위빙 카운터 · 대시하면 활성화", 55, buffY + 6, 326, 26, 15, muted); }
   }
   Fill(1180, 30, 388, 125, panel); Text("I   옛 도시 · 대성당", 1204, 46, 340, 28, 19, parchment);
   // Checked from the latest stage backward: boss started, then gate opened, then gargoyles
   // summoned, otherwise the opening objective.
   string objective = g.BossStarted ? "좀비 로드를 쓰러뜨리기" : g.GateOpened ? "열린 문을 지나 대성당으로" : g.GargoylesSummoned ? "가고일과 남은 적 제압" : "거리를 따라 전진하기";
   Text(objective, 1204, 85, 340, 26, 17, gold);
   // Before the gargoyles arrive the tally counts kills toward the threshold; after that it lists
   // remaining regulars and living Mini enemies, skipping destroyed and dead entries. Once the
   // boss fight has started it shows a fixed hint.
   string tally = !g.BossStarted ? (!g.GargoylesSummoned ? "처치 " + g.Kills + " / " + g.Rules.KillThreshold + "   ·   가고일 난입까지" : "잔여 적 " + g.LiveRegulars + "  ·  가고일 " + g.Enemies.FindAll(e => e && e.Mini && !e.Dead).Count) : "소환 중 방어 약화 · 부패 장판은 회피";
   Text(tally, 1204, 119, 340, 23, 13, muted);
   // Journey: progress along the course up to x = 148, with its rest points marked.
   float progress = Mathf.Clamp01(p.Position.x / 148f); Fill(455, 47, 670, 2, new Color(.7f, .6f, .4f, .28f)); Fill(455, 47, 670f * progress, 2, gold);
   // Markers start at 451 rather than 455 so each 7-unit square sits about centred on its point;
   // fraction 0.5 gives a square from 786 to 793 around the track point at 790.
   foreach (float fraction in new[] { 0f, .22972973f, .5f, .7905405f, 1f }) Fill(451 + fraction * 670, 44, 7, 7, gold);
   Text(g.CheckpointName, 455, 63, 670, 23, 12, muted, TextAnchor.MiddleCenter);
   // The boss block shows only while a boss exists and is alive; WorldLabels skips the boss's own
   // bar because of this one.
   if (g.Boss && !g.Boss.Dead) {
    Text("Z O M B I E   L O R D", 480, 109, 640, 30, 17, gold, TextAnchor.MiddleCenter);
    Bar(new Rect(480, 147, 640, 12), g.Boss.HP / g.Boss.MaxHP, red);
    // A vulnerable boss shows the break hint first; otherwise the stance readout appears only when
    // the rules allow telegraphs, and a generic prompt appears if not. The colour on the next line
    // follows the same branches.
    string bs = g.Boss.Vulnerable > 0 ? "柔 방어가 무너졌다 · 강공격으로 깨세요" : g.Rules.ShowTelegraphs ? Stances.Mark(g.Boss.Stance) + " " + g.Boss.ActionName + " · " + Stances.Answer(g.Boss.Stance) : "적의 움직임을 살피세요";
    Text(bs, 490, 169, 620, 26, 17, g.Boss.Vulnerable > 0 ? Stances.Tint(Stance.Soft) : g.Rules.ShowTelegraphs ? Stances.Tint(g.Boss.Stance) : parchment, TextAnchor.MiddleCenter); }
   // The controls line fades out between 13.5 and 16 seconds into the run.
   bool pad = g.Controls.UsingPad; float hintFade = Mathf.Clamp01((16f - g.RunTime) / 2.5f);
   if (hintFade > 0) Text(Controls(pad), 52, 824, 1496, 28, 15, new Color(parchment.r, parchment.g, parchment.b, hintFade * .82f), TextAnchor.MiddleCenter);
   // Four slots 150 apart from x 508; slot i counts as learned once SkillLevel exceeds i, so
   // SkillLevel 2 lights slots 0 and 1. IsPassiveSkill takes a 1-based level, hence i + 1, and a
   // learned passive slot shows 자동 instead of a key.
   for (int i = 0; i < 4; i++) { float x = 508 + i * 150; bool learned = p.SkillLevel > i; string icon = pad ? new[] { "LB+X", "LB+Y", "LB+A", "RT" }[i] : new[] { "Q", "E", "R", "F" }[i]; if (learned && p.IsPassiveSkill(i + 1)) icon = "자동"; Text(icon + "  " + (learned ? p.Spec.Skills[i] : "미해금"), x, 770, 147, 26, 14, learned ? p.Spec.Color : muted, TextAnchor.MiddleCenter); }
   // Potions are shown against a cap of 3, in gold while any remain.
   Text((pad ? "↑" : "C") + "  포션 " + p.Potions + " / 3", 1300, 770, 268, 26, 14, p.Potions > 0 ? gold : muted, TextAnchor.MiddleRight);
   // Every named state, and which skill readout owns the single line.
   string status = p.IaiCharging ? "발도 축기 " + Mathf.RoundToInt(p.IaiChargeAmount * 100) + "% · " + (pad ? "LB+X" : "Q") + "를 놓으면 전진 횡베기" : p.Charging ? "차지 " + Mathf.RoundToInt(p.ChargeAmount * 100) + "% · 강공격을 놓으면 발사" : p.Gliding ? "활공 · 이동으로 방향 조절 · 공격으로 착지" : p.ChargeReady > 0 ? "차지 준비 · 강공격 길게 누르기" : p.Buff > 0 ? "목검 강화 " + Mathf.CeilToInt(p.Buff) + "초" : p.SkillCooldown > 0 ? "기술 재사용 " + Mathf.CeilToInt(p.SkillCooldown) + "초" : "";
   Text(status, 480, 801, 640, 22, 14, gold, TextAnchor.MiddleCenter);
   // The guard bar treats 100 as full and shows only while blocking.
   if (p.Blocking) { Bar(new Rect(660, 608, 280, 5), p.Guard / 100, gold); Text("막기", 660, 626, 280, 24, 14, gold, TextAnchor.MiddleCenter); }
   // The interaction prompt shows only during normal play; when both apply, the shop text wins.
   if (g.Mode == GameMode.Playing && (g.NearShop || g.NearChest)) { Fill(557, 619, 486, 44, panel); Text((pad ? "B" : "T") + "   " + (g.NearShop ? "신부와 대화 · 상점" : "숨겨진 성물함 열기"), 570, 630, 460, 24, 18, gold, TextAnchor.MiddleCenter); }
  }
  // Enemy health, tells and floating labels at their world positions.
  void WorldLabels() {
   foreach (Enemy e in g.Enemies) {
    // Enemies that are destroyed, dead or more than 17 units from the hero get no labels.
    if (!e || e.Dead || Vector3.Distance(e.Position, g.Hero.Position) > 17) continue;
    // The anchor rises above the enemy by type: 5.4 for bosses, 3.4 for Mini enemies, 2.8 for the
    // rest.
    Vector3 v = g.World.Camera.WorldToViewportPoint(e.Position + Vector3.up * (e.Boss ? 5.4f : e.Mini ? 3.4f : 2.8f));
    // Negative z means the point is behind the camera; points off the left or right edge are
    // skipped, but points above or below the view are not.
    if (v.z < 0 || v.x < 0 || v.x > 1) continue;
    // Viewport y grows upward and GUI y grows downward, so y is flipped: viewport (0.5, 0.75) maps
    // to (800, 225).
    float x = v.x * 1600, y = (1 - v.y) * 900;
    // Bosses skip this bar because HeadsUp draws their health at the top.
    if (!e.Boss) Bar(new Rect(x - 37, y, 74, 4), e.HP / e.MaxHP, e.Petrified ? muted : red);
    if (e.Mini) Text(e.Petrified ? "석화" : "가고일", x - 100, y - 28, 200, 22, 14, e.Petrified ? muted : gold, TextAnchor.MiddleCenter);
    // Telegraph text appears only during a windup, never for bosses, and only when the difficulty
    // shows telegraphs.
    if (e.Windup > 0 && !e.Boss && g.Rules.ShowTelegraphs) Text(Stances.Mark(e.Stance) + " " + e.ActionName + " · " + Stances.Answer(e.Stance), x - 175, y - 57, 350, 24, 15, Stances.Tint(e.Stance), TextAnchor.MiddleCenter);
    // Diamond over the locked-on target.
    if (g.Hero.Target == e) Text("◇", x - 25, y - 94, 50, 45, 37, gold, TextAnchor.MiddleCenter);
   }
   foreach (Effects.FloatingLabel l in g.Effects.Labels) {
    Vector3 v = g.World.Camera.WorldToViewportPoint(l.p);
    // Alpha is (1.2 - age) * 3, clamped: full until age 0.867, half at 1.033, gone at 1.2. Text
    // under 5 characters draws at size 25 and longer text at 16; labels behind the camera are
    // skipped.
    if (v.z >= 0) { Color c = l.color; c.a = Mathf.Clamp01((1.2f - l.age) * 3); Text(l.text, v.x * 1600 - 180, (1 - v.y) * 900, 360, 30, l.text.Length < 5 ? 25 : 16, c, TextAnchor.MiddleCenter); }
   }
  }
  void Shop() {
   // Scrim dims the world before the panel goes on top.
   Scrim(); Fill(295, 112, 1010, 650, ink); Border(new Rect(295, 112, 1010, 650), gold);
   Text("S A N C T U A R Y", 337, 140, 580, 30, 15, gold);
   Text("성유물을 지키는 신부", 337, 190, 700, 47, 34, parchment);
   Text("“은은 어둠을 기억합니다. 무엇을 준비하시겠습니까?”", 337, 248, 865, 33, 19, muted);
   Text("은화  " + g.Save.silver, 1030, 196, 230, 35, 25, gold, TextAnchor.MiddleRight);
   // The fourth row offers the next unlearned skill, indexed by SkillLevel, until all four are
   // learned.
   string[] names = { "안식의 기도", "회복 포션", "기 충전", g.Hero.SkillLevel < 4 ? g.Hero.Spec.Skills[g.Hero.SkillLevel] : "모든 기술 해금" };
   string[] desc = { "체력 전량 회복 · 이곳에서 즉시 사용", "체력 60% 회복 · 해독 · 소지 " + g.Hero.Potions + " / 3", "기 게이지를 100까지 채웁니다", g.Hero.SkillLevel < 4 ? "기술 " + (g.Hero.SkillLevel + 1) + "단계 · 이번 플레이 동안 보유" : "새 게임을 시작하면 기술이 초기화됩니다" };
   // The assignments below run in order and the last match wins, so the level 2 and level 3 texts
   // replace a passive text set here.
   if (g.Hero.IsPassiveSkill(g.Hero.SkillLevel + 1)) desc[3] = "대시 무적 중 자동 반격 · 재발동 대기 4초";
   if (g.Selected == 0 && g.Hero.SkillLevel == 0) desc[3] = "길게 눌러 축기 · 놓으면 전진 횡베기";
   if (g.Hero.SkillLevel == 2) desc[3] = g.Selected == 0 ? "8초간 공격력·리치 강화" : g.Selected == 1 ? "방향 조절 활공 · 공격하면 착지" : "강공격 홀드 후 놓으면 차지 강타";
   if (g.Hero.SkillLevel == 3) desc[3] = g.Selected == 0 ? "전방 직선을 가르는 일섬 · 기 100" : g.Selected == 1 ? "주변을 네 번 쓸어내는 회전 연격 · 기 100" : "한 대상을 몰아붙이는 8연타 · 기 100";
   // Prices line up with the names. SkillPrices is indexed by the current level, and once every
   // skill is learned the price shows 0.
   int[] prices = { HealPrice, 80, 60, g.Hero.SkillLevel < 4 ? GameData.SkillPrices[g.Hero.SkillLevel] : 0 };
   for (int i = 0; i < 4; i++) {
    float y = 312 + i * 88; Fill(330, y, 940, 76, new Color(.09f, .105f, .12f, .95f));
    Text(names[i], 355, y + 11, 410, 30, 21, parchment); Text(desc[i], 355, y + 45, 610, 24, 15, muted);
    // Row i is highlighted when focus is i and calls Purchase(i), the same index Activate passes
    // from keyboard or pad.
    if (Button(prices[i] + " 은화", new Rect(1048, y + 13, 194, 48), focused == i)) g.Purchase(i);
   }
   Text(g.Controls.UsingPad ? "스틱 선택 · A 구매 · B 나가기" : "↑ ↓ 선택 · Enter 구매 · T / Esc 나가기", 337, 704, 620, 30, 15, muted);
   // Index 4 is the leave button, matching Activate's shop case.
   if (Button("다시 거리로 →", new Rect(1010, 693, 230, 47), focused == 4)) g.Mode = GameMode.Playing;
  }
  /// <summary>
  /// Price of the first shop row.
  /// </summary>
  const int HealPrice = 120;
  void Pause() {
   Scrim(); Fill(510, 170, 580, 570, ink); Text("잠시, 숨을 고르다", 545, 222, 510, 55, 37, parchment, TextAnchor.MiddleCenter); Text("저장 지점  ·  " + g.CheckpointName, 545, 292, 510, 33, 17, gold, TextAnchor.MiddleCenter);
   string[] names = { "계속하기", "체크포인트에서 다시 시작", "타이틀로 돌아가기" };
   // Pause buttons go through Activate, so a click and Confirm on the same index do the same
   // thing.
   for (int i = 0; i < 3; i++) if (Button(names[i], new Rect(568, 355 + i * 72, 464, 55), focused == i)) Activate(i);
   // The slider writes straight into the save data every frame; this class does not persist the
   // value.
   Text("음량", 568, 599, 100, 30, 17, muted); g.Save.volume = GUI.HorizontalSlider(new Rect(665, 610, 364, 22), g.Save.volume, 0, 1);
   Text(Controls(g.Controls.UsingPad), 545, 650, 510, 60, 14, muted, TextAnchor.MiddleCenter); Text("이번 구역 진행은 재시작 시 저장 지점으로 돌아갑니다.", 555, 712, 490, 45, 14, muted, TextAnchor.MiddleCenter);
  }
  void Death() {
   Scrim(); Text("밤은 아직 끝나지 않았다", 340, 289, 920, 78, 47, parchment, TextAnchor.MiddleCenter); Text(g.CheckpointName + "에서 체력을 회복하고 다시 시작합니다.", 390, 400, 820, 45, 22, muted, TextAnchor.MiddleCenter);
   // Drawn highlighted at all times because it is the screen's only choice.
   if (Button("다시 일어서기  →", new Rect(565, 498, 470, 65), true)) g.RestartCheckpoint();
   Text(g.Controls.UsingPad ? "A 재시작" : "Enter 재시작", 540, 591, 520, 30, 16, gold, TextAnchor.MiddleCenter);
  }
  void Victory() {
   Scrim(); Fill(280, 85, 1040, 730, ink); Line(355, 154, 890, gold);
   Text("DEMO CLEAR", 400, 190, 800, 35, 22, gold, TextAnchor.MiddleCenter);
   Text("첫 번째 밤을 넘어서", 360, 258, 880, 77, 51, parchment, TextAnchor.MiddleCenter);
   Text("좀비 로드가 무너지고, 대성당에 정적이 돌아왔다.\n신부의 기록은 네 개의 사슬을 가리킨다.\n세 사람은 서로 다른 길로 발걸음을 옮긴다.", 400, 372, 800, 119, 23, parchment, TextAnchor.MiddleCenter);
   // FinalLines is indexed by the selected fighter.
   Text("“" + GameData.FinalLines[g.Selected] + "”", 380, 510, 840, 45, 22, gold, TextAnchor.MiddleCenter);
   Text("처치  " + g.Kills + "    /    은화  " + g.Save.silver + "    /    쓰러짐  " + g.Deaths, 400, 576, 800, 35, 18, muted, TextAnchor.MiddleCenter);
   if (Button("타이틀로 돌아가기  →", new Rect(560, 649, 480, 62), true)) g.ReturnTitle();
   Text("1스테이지 끝 · 획득 은화와 구매 기술이 다음 플레이로 이어집니다.", 360, 747, 880, 29, 15, muted, TextAnchor.MiddleCenter);
  }
  void Prologue() {
   // A missing plate falls back to a flat dark fill.
   Texture2D plate = Plate(g.IntroPage);
   // The plate is tinted and the old colour restored; the dark overlay's alpha grows from 0.2 to
   // 0.3 over the first 9 seconds of the page, then holds.
   if (plate != null) { Color c = GUI.color; GUI.color = new Color(.86f, .8f, .8f, 1); GUI.DrawTexture(new Rect(0, 0, 1600, 900), plate, ScaleMode.ScaleAndCrop); GUI.color = c; float progress = Mathf.Clamp01(g.IntroTime / 9f); Fill(0, 0, 1600, 900, new Color(.02f, .006f, .01f, .2f + .1f * progress)); }
   else Fill(0, 0, 1600, 900, new Color(.03f, .012f, .018f, 1));
   // The image shows only between the opaque strip ending at 120 and the one starting at 580; the
   // title and text sit in the lower strip.
   Fill(0, 0, 1600, 120, ink); FadeDown(0, 120, 1600, 70, ink); FadeUp(0, 470, 1600, 110, ink); Fill(0, 580, 1600, 320, ink);
   // The page counter is 1-based and zero-padded, so page index 0 of six pages prints "01  /  06".
   Text("P R O L O G U E", 95, 50, 500, 30, 17, gold); Text((g.IntroPage + 1).ToString("00") + "  /  " + GameData.Prologue.Length.ToString("00"), 1005, 50, 500, 30, 17, gold, TextAnchor.MiddleRight);
   Fill(95, 626, 1410, 1, new Color(.62f, .47f, .28f, .35f));
   Text(GameData.PrologueTitles[g.IntroPage], 95, 578, 1300, 44, 31, parchment);
   // Text reveals at 27 characters per second: at 2 seconds 54 characters show, capped at the
   // text's length so Substring never reads past the end.
   string full = GameData.Prologue[g.IntroPage]; int shown = Mathf.Min(full.Length, (int)(g.IntroTime * 27));
   Text(full.Substring(0, shown), 95, 650, 1410, 132, 26, parchment);
   Text(g.Controls.UsingPad ? "A  다음     Start 1.5초 홀드  건너뛰기" : "아무 키  다음     Esc 1.5초 홀드  건너뛰기", 95, 820, 900, 30, 16, muted);
   // SkipProgress is drawn as a 0 to 1 fill, which Bar clamps.
   Bar(new Rect(1190, 845, 315, 4), g.SkipProgress, gold);
  }
  void Gallery() {
   Scrim(); Fill(225, 80, 1150, 743, ink);
   Text("기록 보관실", 282, 135, 1000, 60, 43, parchment); Text("이미 본 이야기만 이곳에 남습니다.", 284, 215, 1000, 35, 20, muted);
   if (g.Save.introSeen) {
    Text("서장 · 붉은 달", 284, 286, 1000, 34, 24, gold);
    // Pages fill columns of three, 116 units apart, with columns 556 apart: index 3 starts a
    // second column at (840, 334). Numeral limits this list to five pages.
    for (int i = 0; i < GameData.Prologue.Length; i++) { float x = 284 + (i / 3) * 556, y = 334 + (i % 3) * 116; Text(Numeral[i], x, y, 30, 26, 15, gold); Text(GameData.PrologueTitles[i], x + 34, y, 300, 26, 16, gold); Text(GameData.Prologue[i], x, y + 28, 520, 84, 14, parchment); }
    // The border marks focus index 0, the index Activate treats as the toggle.
    Rect toggle = new Rect(278, 684, 690, 42); if (focused == 0) Border(toggle, gold);
    Fill(290, 693, 24, 24, new Color(.09f, .105f, .12f, .95f)); Border(new Rect(290, 693, 24, 24), g.Save.autoSkip ? gold : muted); if (g.Save.autoSkip) Fill(295, 698, 14, 14, gold);
    Text("이미 본 서장 자동 건너뛰기", 326, 692, 430, 28, 19, parchment); Text(g.Save.autoSkip ? "켜짐" : "꺼짐", 770, 692, 180, 28, 17, g.Save.autoSkip ? gold : muted);
    // A click flips the setting and saves it at once.
    if (GUI.Button(toggle, "", GUIStyle.none)) { g.Save.autoSkip = !g.Save.autoSkip; g.Persist(); }
   } else Text("서장을 플레이하면 기록이 열립니다.", 284, 375, 1000, 50, 23, muted);
   Text(g.Controls.UsingPad ? "↑ ↓ 항목 이동 · A 선택" : "↑ ↓ 항목 이동 · Enter 선택", 284, 750, 600, 30, 15, muted);
   // The back button takes focus index 1 when the toggle exists and 0 otherwise, matching the
   // entry count in Update.
   if (Button("타이틀로", new Rect(1090, 743, 210, 49), focused == (g.Save.introSeen ? 1 : 0))) g.Mode = GameMode.Title;
  }
  // Pad and keyboard each get their own controls line.
  static string Controls(bool pad) {
   return pad
    ? "LS 이동 · X / Y 약·강공격 · A 대시 · RB 막기 · RS 락온 · ↑ 포션 · B 상호작용 · Start 일시정지"
    : "WASD 이동 · 좌 / 우클릭 약·강공격 · Space 대시 · Shift 막기 · Tab 락온 · C 포션 · T 상호작용 · Esc 일시정지";
  }
  /// <summary>
  /// Writes size, colour and alignment into the shared style before each label, because one style
  /// object serves every call.
  /// </summary>
  public void Text(string value, float x, float y, float w, float h, int size, Color color, TextAnchor align = TextAnchor.UpperLeft) {
   textStyle.fontSize = size; textStyle.normal.textColor = color; textStyle.alignment = align; GUI.Label(new Rect(x, y, w, h), value, textStyle);
  }
  /// <summary>
  /// Tints the built-in white texture through GUI.color and restores the old colour so the tint
  /// does not carry into later draws.
  /// </summary>
  void Fill(float x, float y, float w, float h, Color c) { Color old = GUI.color; GUI.color = c; GUI.DrawTexture(new Rect(x, y, w, h), white); GUI.color = old; }
  void FadeDown(float x, float y, float w, float h, Color c) {
   // Splits the area into 24 strips whose alpha rises from 1/48 of c's alpha at the top to 47/48
   // at the bottom; strip edges come from the same formula, so neighbours meet without gaps.
   const int steps = 24; for (int i = 0; i < steps; i++) { Color k = c; k.a *= (i + .5f) / steps; float a = y + h * i / steps, b = y + h * (i + 1) / steps; Fill(x, a, w, b - a, k); }
  }
  void FadeUp(float x, float y, float w, float h, Color c) {
   // Mirror of FadeDown: strongest at the top, almost clear at the bottom.
   const int steps = 24; for (int i = 0; i < steps; i++) { Color k = c; k.a *= 1 - (i + .5f) / steps; float a = y + h * i / steps, b = y + h * (i + 1) / steps; Fill(x, a, w, b - a, k); }
  }
  // Horizontal ramp: opaque at the named edge, air toward the middle.
  void FadeSide(float x, float y, float w, float h, Color c, bool solidAtLeft) {
   const int steps = 24;
   // The same 24-strip ramp turned sideways; t is each strip's centre, so the outer strip on the
   // solid side keeps 47/48 of the alpha.
   for (int i = 0; i < steps; i++) { Color k = c; float t = (i + .5f) / steps; k.a *= solidAtLeft ? 1 - t : t; float a = x + w * i / steps, b = x + w * (i + 1) / steps; Fill(a, y, b - a, h, k); }
  }
  // Faded in at the ends so its width never reads as a construction seam.
  void Band(float x, float y, float w, float h, Color c) {
   const int steps = 22;
   // Alpha follows a half sine over 22 strips: about 7% at each end and nearly full in the middle.
   for (int i = 0; i < steps; i++) { Color k = c; k.a *= Mathf.Sin((i + .5f) / steps * Mathf.PI); float a = x + w * i / steps, b = x + w * (i + 1) / steps; Fill(a, y, b - a, h, k); }
  }
  // Drawn as horizontal rows whose widths follow the circle.
  void Disc(float cx, float cy, float r, Color c) {
   // The row count grows with the radius but stays between 24 and 120: radius 112 asks for 180 and
   // is capped at 120, while radius 10 is raised to 24.
   int steps = Mathf.Clamp(Mathf.CeilToInt(r * 1.6f), 24, 120);
   // Each row is centred at t from -1 to 1, with half-width r * sqrt(1 - t²). Its height gets 1.5
   // extra units so neighbouring rows overlap and no gaps show after scaling; for radius 100 the
   // middle rows are nearly 200 wide.
   for (int i = 0; i < steps; i++) { float t = (i + .5f) / steps * 2 - 1, half = Mathf.Sqrt(Mathf.Max(0, 1 - t * t)) * r; Fill(cx - half, cy + t * r, half * 2, r * 2f / steps + 1.5f, c); }
  }
  void Line(float x, float y, float w, Color c) {
   Fill(x, y, w, 1, c);
  }
  /// <summary>
  /// Four 1-unit edges drawn inside the rectangle, so the outline never goes outside r.
  /// </summary>
  void Border(Rect r, Color c) { Fill(r.x, r.y, r.width, 1, c); Fill(r.x, r.yMax - 1, r.width, 1, c); Fill(r.x, r.y, 1, r.height, c); Fill(r.xMax - 1, r.y, 1, r.height, c); }
  /// <summary>
  /// A grey track goes down first, then the fill; the value is clamped, so 1.3 draws full and a
  /// negative value draws nothing.
  /// </summary>
  void Bar(Rect r, float value, Color c) { Fill(r.x, r.y, r.width, r.height, new Color(.19f, .18f, .19f)); Fill(r.x, r.y, r.width * Mathf.Clamp01(value), r.height, c); }
  // Hit area is the widget's own rectangle; the same one that draws the frame.
  bool Button(string label, Rect r, bool highlighted) {
   // Focus and hover look the same. The label colour and alignment are reset each call because
   // buttonStyle is shared, and the method returns true on the click frame.
   bool hover = r.Contains(Event.current.mousePosition); Fill(r.x, r.y, r.width, r.height, (highlighted || hover) ? new Color(.37f, .26f, .14f, .94f) : new Color(.085f, .1f, .12f, .92f)); Border(r, (highlighted || hover) ? gold : new Color(.23f, .25f, .26f)); buttonStyle.normal.textColor = parchment; buttonStyle.alignment = TextAnchor.MiddleCenter; return GUI.Button(r, label, buttonStyle); }
  /// <summary>
  /// Dims the whole canvas at 78% alpha under modal panels.
  /// </summary>
  void Scrim() { Fill(0, 0, 1600, 900, new Color(.018f, .025f, .04f, .78f)); }
 }
}
