/*
 * Part of a Windows Forms editor window that stores and applies the workspace layout. The layout
 * covers the left column share, two tab heights and two user offsets for the view heights.
 * LoadLayout reads these from a semicolon-separated invariant-culture file beside the latest
 * preset, and SaveLayout writes them back in the same order. FitWorkspace turns the scroller's
 * client height and the stored offsets into row heights for the left and right table panels. It
 * then sets the body height to the taller column, or to the preview column alone when that is
 * expanded, so the scroller can scroll whatever overflows.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace BraveLix {
sealed partial class Studio : Form {
const float PreviewTabsHeight = 192f;

const string DefaultInitialColor = "#D88BAE";
const string DefaultNameColor = "#FFF1F7";
readonly Artwork artwork;
readonly LetteringCanvas letteringCanvas;
readonly Viewer viewer;
readonly Label status;
ScrollHost scroller;
TableLayoutPanel workspaceBody, workspaceLeft, workspaceRight, workspaceTitleRow;
/// <summary>
/// When true, only the preview column's height decides the workspace body height in FitWorkspace.
/// </summary>
bool previewExpanded;
/// <summary>
/// Clamped to 20–75 when read from the layout file and saved with up to two decimals.
/// </summary>
float leftShare;
float leftTabsHeight;
float rightTabsHeight;
/// <summary>
/// User offset added to the computed left view height; LoadLayout clamps it to ±1500 and
/// FitWorkspace clamps it again against the current space.
/// </summary>
float leftViewDelta;
float rightViewDelta;
/// <summary>
/// Reentrancy guard: while FitWorkspace runs, any nested call returns at once.
/// </summary>
bool fittingWorkspace;
/// <summary>
/// Supplies the measured tool column height; when null, FitWorkspace falls back to a 240 px
/// minimum.
/// </summary>
Func<int> toolColumnHeight;
WorkspaceTabs previewModelTabs;
/// <summary>
/// Resolves relative preset paths against the current directory, then swaps the file name, so a
/// preset at C:\X\a.json gives C:\X\layout.txt.
/// </summary>
string LayoutFile { get { return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(latestPreset)), "layout.txt"); } }
/// <summary>
/// Chains to a constructor taking the preset path, so by default the layout file lands in
/// LocalApplicationData\BraveLix.
/// </summary>
public Studio() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveLix", "ultima-configuracao.json")) {
}
/// <summary>
/// A missing file leaves every field unchanged. The first three values and the last two are applied
/// as separate groups, so an older three-value file still sets share and tab heights. A bad number
/// in a group skips that whole group.
/// </summary>
void LoadLayout() {
try {
if (!File.Exists(LayoutFile)) return;
string[] p = File.ReadAllText(LayoutFile).Split(';');
float value, leftTabs, rightTabs;
if (p.Length >= 3 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out leftTabs) && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out rightTabs)) {
// Example: "90;100;2000" gives leftShare 75, leftTabsHeight 120 and rightTabsHeight 900.
leftShare = Math.Max(20, Math.Min(75, value));
leftTabsHeight = Math.Max(120, Math.Min(900, leftTabs));
rightTabsHeight = Math.Max(120, Math.Min(900, rightTabs));
}
float left, right;
if (p.Length >= 5 && float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out left) && float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out right)) {
leftViewDelta = Math.Max(-1500, Math.Min(1500, left));
rightViewDelta = Math.Max(-1500, Math.Min(1500, right));
}
}
catch (IOException) {}
catch (UnauthorizedAccessException) {}
}
/// <summary>
/// The order and invariant culture match LoadLayout's parsing, so a dot is always the decimal
/// separator; the share keeps two decimals (33.333 becomes 33.33) and the rest are rounded to whole
/// numbers.
/// </summary>
void SaveLayout() {
try {
// Creates the folder first so the write succeeds on first run.
Directory.CreateDirectory(Path.GetDirectoryName(LayoutFile));
File.WriteAllText(LayoutFile, string.Format(CultureInfo.InvariantCulture, "{0:0.##};{1:0};{2:0};{3:0};{4:0}", leftShare, leftTabsHeight, rightTabsHeight, leftViewDelta, rightViewDelta));
}
catch (IOException) {}
catch (UnauthorizedAccessException) {}
}
void FitWorkspace() {
// Does nothing until all panels exist.
if (scroller == null || workspaceBody == null || workspaceLeft == null || workspaceRight == null || workspaceTitleRow == null || fittingWorkspace) return;
int available = scroller.ClientSize.Height;
// Skips fitting when the scroller is under 120 px tall, which would force every view to its
// minimum.
if (available < 120) return;
fittingWorkspace = true;
try {
TableLayoutPanel body = workspaceBody, left = workspaceLeft, right = workspaceRight;
float bodyTop = body.Padding.Top, bodyBottom = body.Padding.Bottom;
float titleHeight = workspaceTitleRow.Height;
// The space left for the left view row. Example: available 800, body top 8, margin 4, padding 4,
// title 40, row 2 of 60 and a 4 px slack gives 680.
float currentViewHeight = available - bodyTop - left.Margin.Top - left.Padding.Top - titleHeight - left.RowStyles[2].Height - 4;
// The lower bound keeps the view at least 240 px. With 680 above, a stored −500 becomes −440 and
// the view becomes 240.
leftViewDelta = Math.Max(240 - currentViewHeight, Math.Min(available, leftViewDelta));
float viewHeight = Math.Max(240, currentViewHeight + leftViewDelta);
float toolColumnHeight = Math.Max(240, this.toolColumnHeight != null ? this.toolColumnHeight() + 8 : 0);
// The viewport takes whichever is taller, so the tool column is never cut off by a small view.
float viewportHeight = Math.Max(toolColumnHeight, viewHeight);
// Skips reassigning the row height when it is already within half a pixel.
if (Math.Abs(left.RowStyles[1].Height - viewportHeight) > 0.5f) left.RowStyles[1].Height = viewportHeight;
// The full left column height, used to size the body so nothing is clipped.
float visualBody = bodyTop + left.Margin.Vertical + left.Padding.Vertical + titleHeight + viewportHeight + left.RowStyles[2].Height + left.RowStyles[3].Height + left.RowStyles[4].Height + bodyBottom;
float currentRightView = available - bodyTop - right.Margin.Top - right.Padding.Top - right.RowStyles[0].Height - right.RowStyles[2].Height - right.RowStyles[3].Height - 4;
rightViewDelta = Math.Max(240 - currentRightView, Math.Min(available, rightViewDelta));
float previewViewHeight = Math.Max(240, currentRightView + rightViewDelta);
if (Math.Abs(right.RowStyles[1].Height - previewViewHeight) > 0.5f) right.RowStyles[1].Height = previewViewHeight;
float visualPreview = bodyTop + right.Margin.Vertical + right.Padding.Vertical + right.RowStyles[0].Height + previewViewHeight + right.RowStyles[2].Height + right.RowStyles[3].Height + right.RowStyles[4].Height + right.RowStyles[5].Height + bodyBottom;
// Never smaller than the visible area, so the body always fills the scroller.
float target = Math.Max(available, previewExpanded ? visualPreview : Math.Max(visualBody, visualPreview));
// Rounds up so a fractional height never cuts off the last pixel row.
int height = (int)Math.Ceiling(target);
if (body.Height != height) body.Height = height;
}
finally {
// Reset in finally so an exception does not leave FitWorkspace permanently disabled.
fittingWorkspace = false;
}
}
readonly TrackBar threshold;
readonly CheckBox invert, mirror, pin, live, printSupports, footRim;
readonly NumericUpDown weight, smooth, dust, width, baseHeight, detail, wall, angle, cutPosition, pinDiameter, pinGap, brushSize;
readonly NumericUpDown gripHeight, gripDiameter, sensitivity, closeGaps;
readonly NumericUpDown topWidth, bottomWidth, curve, bevel, reliefWeight, handleJoin, baseRound;
readonly NumericUpDown offsetX, offsetY, lineCurve, bladeCurve, tipWidth, tipHeight, lipWidth, lipHeight;
readonly TextBox initialColorSetting;
readonly TextBox nameColorSetting;
readonly NumericUpDown ejectClearance, ejectStemHeight, ejectStemWidth, ejectGripWidth, ejectGripHeight, ejectMarkHeight;
readonly NumericUpDown ejectBody;
readonly NumericUpDown ejectX, ejectY;
readonly NumericUpDown textSize, textX, textY;
readonly TextBox signObjectsSetting, signPaintSetting;
readonly NumericUpDown signObjectSize, signObjectInsert, signObjectThickness, signPaintDepth;
readonly ComboBox signObjectShape, signPaintTool;
readonly ColorGrid signPalette;
readonly Random signRandom;
readonly NumericUpDown signHeight;
readonly NumericUpDown signBase;
readonly NumericUpDown signNameScale, signInitialScale;
readonly NumericUpDown signRise, signInsert, signGap, signFloor;
readonly NumericUpDown signX, signY, signInitialX, signInitialY, signInitialWidth, signInitialHeightScale, signNameWidth, signNameHeightScale, step2D;
readonly NumericUpDown signLift;
readonly NumericUpDown nameMoveX, nameMoveY, nameMoveZ, signInitialZ;
bool syncingNameMovement;
readonly NumericUpDown[] poseShift, poseScale;
readonly CheckBox uniform3D, uniform2D;
readonly TextBox signName, signInitial, caption;
readonly ImageConverterPanel converter;
readonly ComboBox moldProfile;
readonly NumericUpDown designWidthMm, designLengthMm;
readonly CheckBox designAuto, designKeep;
double designRatio = 1;
bool syncingDesign;
readonly Label applyState;
readonly NumericUpDown moldDraft, moldWickDiameter, moldWickX, moldWickY, moldDetail, ejectDome;
readonly CheckBox moldWick;
readonly Label partSizes;
readonly ComboBox brush, kind, axis, parts, format, stampStyle, handleStyle, abs, signFont, signInitialFont, conversion, ejectStyle, ejectMarkStyle, plate;
readonly ComboBox moldType;
readonly NumericUpDown moldGap, moldCover;
byte[] pixels, imageColors;
int imageW, imageH;
sbyte[] edits;
Mask current;
bool loading, adjusting, dirty, generating, started, queued, slicing;
bool presetApplied;
bool exportingComponents;
int revision;
readonly Timer brushTimer, liveTimer, textTimer;
readonly List<CutSetting> cuts;
Dictionary<string, Control> presetFields;
Dictionary<string, object> startupValues;
readonly string latestPreset;
readonly ProjectLibrary library;
readonly ProjectHome home;
readonly Timer projectSaveTimer;
readonly TextBox projectTitle;
TableLayoutPanel workspace;
ProjectDocument activeProject;
bool openingProject;
bool projectChanged;
readonly Timer historyTimer;
readonly List<EditState> history;
int historyIndex;
Control undoButton, redoButton;
bool replaying;
List<Solid> solids;
List<Mesh> meshes;
string projectName;
Panel signObjectsPage;
bool syncingObjectSize;
readonly List<StarButton> modeButtons;
public bool Reopen;
public bool ReopenInTray;
public bool ExitRequested;
readonly Label updateInfo;
readonly StarButton checkUpdates;
bool edit2D, autoApply;
readonly List<StampTile> stampTiles;
readonly StampMosaic stampMosaic;
readonly CheckBox splitSheet;
Button showMosaic;
Button applyStampSettings;
Button openBambuButton;
Button sliceBambuButton;
RowStyle stampActionRow, stampEditorRow;
WorkspaceTabs editorTabs;
Label stampEditorHint;
Control stampGizmoTool;
Control[] stampFocusControls;
int stampFocus;
int stampEditor;
const int LetteringMode = 2;
const int ModularMode = 3;
const int MoldMode = 4;
const int ConverterMode = 5;
string bambuPath;
}
}
