/*
 * Runs a pressure-mat app as one Unity component. Each frame it polls the device, parses the
 * sensor values, records them into a large ring buffer while a run is active, and redraws the
 * active tab: balance bars, centre-of-pressure traces, weight distribution, camera, users,
 * settings and a timed posture analysis. A run starts in OnEvent_PlayClick with a countdown, and
 * Update then calls _StartPlay. In record mode, camera frames are queued for a background thread
 * that writes them as bitmaps; these replay in step with the cursor and can be exported as a zip.
 * The play flags, the cursor and the record buffer tie the updaters together, and Refresh must
 * follow any change of tab or mode so the right roots, camera and labels are enabled.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.IO;
using System.Text;
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

/// <summary>
/// All UI references are serialized fields wired in the scene; many arrays are indexed by fixed
/// positions (by Frag, by sensor or by series), so their lengths and order must match the indexes
/// used below.
/// </summary>
public class SmartMat : MonoBehaviour {

	[System.Serializable]
	public class AnalMuscle {
		public int number;
		public Image[] imagesLt;
		public Image[] imagesRt;
	}

	class PX {
		public const int P00 = 0;
		public const int P01 = 1;
		public const int P02 = 2;
		public const int P03 = 3;
		public const int P04 = 4;
		public const int P05 = 5;
		public const int P07 = 6;
		public const int P08 = 7;
		public const int P11 = 8;
		public const int P12 = 9;
	}

	/// <summary>
	/// The declaration order matters: UpdateFragAnalyze plays the step sound only for steps that
	/// compare greater than T1Ready1. The shown timeline reaches only T1Ready1, both stand steps
	/// and Done.
	/// </summary>
	private enum AnalyzeStep {
		None,
		T1Ready1,
		T1StandEyesOpen,
		T1StandEyesClosed,
		T1Ready2,
		T1SquatDown,
		T1SquatUp,
		T2Ready1,
		T2Still,
		T2PushUpDown,
		T2PushUpUp,
		Done,
	}

	/// <summary>
	/// Cast from the loop index 0 and 1 in RefreshFragAnalyzeResult, so the order must match
	/// phaseDatas.
	/// </summary>
	private enum AnalyzeCogPhase {
		EyesOpen,
		EyesClosed,
	}

	/// <summary>
	/// The order must match the index k * 4 + m used in GetAnalyzeDistData: per side, the whole
	/// foot comes first, then the two single sensors, then the heel pair. Sensor 0 lands in Lt_5th
	/// and sensor 1 in Lt_1st, while sensor 4 lands in Rt_1st and sensor 5 in Rt_5th.
	/// </summary>
	private enum AnalyzeDistPart {
		Lt,
		Lt_1st,
		Lt_5th,
		Lt_Heel,
		Rt,
		Rt_1st,
		Rt_5th,
		Rt_Heel,
	}

	/// <summary>
	/// Refresh casts this to int to index switchByAnalyzeMode, so that array must follow this
	/// order.
	/// </summary>
	public enum AnalyzeMode {
		Measure,
		Pointing,
		Result,
		Config,
	}

	/// <summary>
	/// Chosen in OnTouchBegin: Point moves the selected marker, Span pans a zoomed view, and Select
	/// only picks the nearest marker when the touch ends.
	/// </summary>
	private enum DragTarget {
		Point,
		Span,
		Select,
	}

	[SerializeField] public Canvas canvasMain;
	[SerializeField] public Canvas canvasConnect;
	[SerializeField] public InputView inputPopup;
	[SerializeField] public CamController camController;
	/// <summary>
	/// Refresh moves and rescales this preview, picking the scale by camera aspect ratio and the
	/// position by whether the Analyze tab is shown.
	/// </summary>
	[SerializeField] public Transform camPreview;
	[SerializeField] public Vector3 camPreviewScale4Over3;
	[SerializeField] public Vector3 camPreviewScale16Over9;
	[SerializeField] public Vector3 camReplayRecScale4Over3;
	[SerializeField] public Vector3 camReplayRecScale16Over9;
	[SerializeField] public Vector3 camPreviewPos;
	[SerializeField] public Vector3 camReplayRecPos;
	[SerializeField] public Vector2 camReplayImgSize4Over3;
	[SerializeField] public Vector2 camReplayImgSize16Over9;
	[SerializeField] public Toast toast;
	[SerializeField] public HelpView analHelpView;
	[SerializeField] public Frag currFrag;
	[SerializeField] public string[] timeUnits;
	[SerializeField] public string weightUnit;
	/// <summary>
	/// Indexed by (int)Frag in Refresh; controlRoots is read at the same index, so it needs at
	/// least as many entries as fragRoots.
	/// </summary>
	[SerializeField] public GameObject[] fragRoots;
	[SerializeField] public GameObject[] controlRoots;
	[SerializeField] public AudioClip audioReady;
	[SerializeField] public AudioClip audioPlay;
	[SerializeField] public AudioClip audioStop;
	[SerializeField] public AudioClip audioWarning;
	[SerializeField] public AudioClip audioStep;
	[SerializeField] public Color toolActiveBgColor;
	[SerializeField] public Color toolActiveFgColor;
	[SerializeField] public Color toolNormalBgColor;
	[SerializeField] public Color toolNormalFgColor;
	/// <summary>
	/// Indexed by (int)Frag in Refresh, and toolImagesActive and toolImagesGrayed are read at the
	/// same index.
	/// </summary>
	[SerializeField] public Button[] buttonTools;
	[SerializeField] public Sprite[] toolImagesActive;
	[SerializeField] public Sprite[] toolImagesGrayed;
	[SerializeField] public Text toolLabelBattery;
	[SerializeField] public Image toolImageBattery;
	/// <summary>
	/// Fill amount at 0 % battery; Update interpolates linearly toward toolImageBatteryFillEnd at
	/// 100 %.
	/// </summary>
	[SerializeField] public float toolImageBatteryFillStart;
	[SerializeField] public float toolImageBatteryFillEnd;
	[SerializeField] public Text toolLabelVersionName;
	[SerializeField] public Color controlActiveBgColor;
	[SerializeField] public Color controlNormalBgColor;
	[SerializeField] public Image uiConnImage;
	/// <summary>
	/// Indexed 0..4 by UpdateSensorStatus, one sprite per connection state.
	/// </summary>
	[SerializeField] public Sprite[] connImages;
	[SerializeField] public Color analPointColorActive;
	[SerializeField] public Color analPointColorGrayed;
	[SerializeField] public ActivateConfig switchByAnalyzeActive;
	[SerializeField] public ActivateConfig[] switchByAnalyzeMode;
	[SerializeField] public Text analStepNameLabel;
	[SerializeField] public Text analStepTimeLabel;
	[SerializeField] public Slider analStepTimeSlider;
	[SerializeField] public ActivateConfig switchByAnalyzeControlActive;
	[SerializeField] public RawImage analConfigImage;
	[SerializeField] public RectTransform analConfigScaleDummy;
	[SerializeField] public RawImage analPointImage;
	[SerializeField] public RectTransform analPointScaleDummy;
	[SerializeField] public Text analCameraAspectRatioLabel;
	[SerializeField] public GameObject analPointGuideBig;
	[SerializeField] public RectTransform analConfigRoot;
	[SerializeField] public RectTransform[] analConfigPoints;
	[SerializeField] public RectTransform analConfigLinePrefab;
	[SerializeField] public Text analConfigHoriLen;
	[SerializeField] public Text analConfigVertLen;
	[SerializeField] public RectTransform analPointRoot;
	[SerializeField] public RectTransform[] analPointPoints;
	[SerializeField] public RectTransform analPointLinePrefab;
	[SerializeField] public Text analUserId;
	[SerializeField] public Text analUserName;
	[SerializeField] public Text analUserGender;
	[SerializeField] public Text analDate;
	/// <summary>
	/// Four colours indexed by grade minus one; every grade is clamped to 1..4 before lookup.
	/// </summary>
	[SerializeField] public Color[] analGradeColors;
	/// <summary>
	/// Eight entries each, one per AnalyzeDistPart, filled by RefreshFragAnalyzeResult.
	/// </summary>
	[SerializeField] public Text[] analDisMvs;
	[SerializeField] public Text[] analDisRvs;
	[SerializeField] public Text[] analDisDvs;
	[SerializeField] public Text[] analDisGrades;
	/// <summary>
	/// Seven rows each: left length, time, left speed, right length, right speed, combined length,
	/// combined speed.
	/// </summary>
	[SerializeField] public Text[] analCowV1s;
	[SerializeField] public Text[] analCowV2s;
	[SerializeField] public Text[] analCowDvs;
	/// <summary>
	/// Twelve raw lengths, ten derived measures and six grades, in the order
	/// RefreshFragAnalyzeResult writes them.
	/// </summary>
	[SerializeField] public Text[] analPointingVals;
	[SerializeField] public Text[] analPointingMvs;
	[SerializeField] public Text[] analPointingGrades;
	[SerializeField] public AnalMuscle[] analMuscles;
	[SerializeField] public Color[] analMuscleGradeColors;
	[SerializeField] public Text analPushUpButton;
	/// <summary>
	/// Twelve images coloured from the combined muscle grade list built in
	/// RefreshFragAnalyzeResult.
	/// </summary>
	[SerializeField] public Image[] analMuscleSimpleImages;
	[SerializeField] public ActivateConfig switchByCameraActive;
	[SerializeField] public ActivateConfig switchByCameraRequired;
	[SerializeField] public RawImage camReplayImage;
	[SerializeField] public ActivateConfig[] switchByRawGraphMode;
	/// <summary>
	/// Three parallel series (left, right, total weight); each pooled raw point owns one line under
	/// each root.
	/// </summary>
	[SerializeField] public GameObject[] rawLineRoots;
	[SerializeField] public RectTransform[] rawLinePrefabs;
	[SerializeField] public Slider trackSlider;
	[SerializeField] public ActivateConfig switchByIsInReadyOrPlay;
	/// <summary>
	/// Countdown in seconds between the play click and the actual start; Update compares it with
	/// the time since _playClickTime.
	/// </summary>
	[SerializeField] public float playForeTime = 3.0f;
	[SerializeField] public float playKeepTime;
	[SerializeField] public Text labelPlayForeTime;
	[SerializeField] public Text labelPlayKeepTime;
	/// <summary>
	/// Evenly spaced time ticks from 0 to the recorded duration, rewritten by Update every frame.
	/// </summary>
	[SerializeField] public Text[] labelSliderTimes;
	[SerializeField] public ActivateConfig switchByBalanceGraphActive;
	/// <summary>
	/// Five bars per side: the four sensors, then the side total, each scaled against 100.
	/// </summary>
	[SerializeField] public Image[] balanceLtBars;
	[SerializeField] public Image[] balanceRtBars;
	/// <summary>
	/// Index 0 lights when the left side is heavier beyond the threshold, and index 1 when the
	/// right side is.
	/// </summary>
	[SerializeField] public GameObject[] balanceWarningBgs;
	[SerializeField] public Image balanceHand;
	[SerializeField] public Text balanceHandValue;
	[SerializeField] public Button[] balanceControls;
	[SerializeField] public Text[] balanceSideTotals;
	[SerializeField] public Text[] balanceGraphTopValues;
	[SerializeField] public GameObject[] cogTrackRoots;
	/// <summary>
	/// Each of the three COG slots shows series (_cogMainGraph + slot) % 3, where series 0 is both
	/// feet, 1 is the left foot and 2 is the right foot.
	/// </summary>
	[SerializeField] public Image[] cogTrackCircle1s;
	[SerializeField] public Image[] cogTrackCircle2s;
	[SerializeField] public Image cogTrackThreshold;
	[SerializeField] public Text[] cogTrackNames;
	[SerializeField] public Image[] cogTrackPoints;
	[SerializeField] public Transform[] cogTrackLineParents;
	[SerializeField] public RectTransform[] cogTrackLinePrefabs;
	/// <summary>
	/// Nine images, three per slot (rectangle, circle 1, circle 2); InitCogTrackPointPool caches
	/// their starting colours by series.
	/// </summary>
	[SerializeField] public Image[] cogTrackBgs;
	[SerializeField] public Button[] cogControls;
	/// <summary>
	/// Shows zoneX1, zoneX2, zoneY1 and zoneY2 in percent of the trace radius.
	/// </summary>
	[SerializeField] public Text[] cogZoneValues;
	[SerializeField] public ActivateConfig cogSwitchByOutside;
	[SerializeField] public Transform[] distrLtEmptyBars;
	[SerializeField] public Transform[] distrRtEmptyBars;
	[SerializeField] public Transform[] distrLtValueBars;
	[SerializeField] public Transform[] distrRtValueBars;
	[SerializeField] public Transform distrCameraTrans;
	[SerializeField] public Text distrLabelTotal;
	/// <summary>
	/// Per side: indexes 0..2 are the live sensor parts, 3 is the side total, and 4..7 repeat the
	/// layout from the recorded average.
	/// </summary>
	[SerializeField] public Text[] distrLabelLtValues;
	[SerializeField] public Text[] distrLabelRtValues;
	[SerializeField] public Button[] disControls;
	/// <summary>
	/// Groups of four per side: two single sensors, the heel pair, then the whole side.
	/// </summary>
	[SerializeField] public Text[] disAnalysisAvgValues;
	[SerializeField] public GameObject settingMainRoot;
	[SerializeField] public GameObject settingSoundRoot;
	[SerializeField] public Text settingBalanceIsVerticalText;
	[SerializeField] public Text settingCogIsVerticalText;
	[SerializeField] public Text settingSoundSystemText;
	[SerializeField] public Text settingSoundBalanceText;
	[SerializeField] public Text settingSoundCogText;

	[SerializeField] public string settingGuidUrl;

	bool _isInit;

	/// <summary>
	/// Set in Start from the version name; _CaptureCamera then flips rows and inverts the mirror
	/// setting.
	/// </summary>
	bool _isCameraVFlip;
	bool _isPlayPending;
	/// <summary>
	/// Wall-clock milliseconds of the click, shown as the analysis date.
	/// </summary>
	long _playClickTick;
	/// <summary>
	/// Unity time of the click; the countdown and its label are measured from it.
	/// </summary>
	float _playClickTime;
	float _playStartTime;
	/// <summary>
	/// Follows Time.time while playing, so _playEndTime - _playStartTime is the recorded duration
	/// used to map times to buffer indexes.
	/// </summary>
	float _playEndTime;
	int _playMode; // 0 == normal mode, 1 == record mode
	bool _hasCamReplay;
	Texture2D _camReplayTexture;
	int _camReplayBuildStep; // 0 == IDLE, 1 == BUILDING, 2 == BUILD_COMPLETE
	Queue<CameraRecordFrame> frameQueue = new Queue<CameraRecordFrame>();
	/// <summary>
	/// Highest camera frame index already queued in this run; -1 means none, so frame 0 is captured
	/// on the first recording frame.
	/// </summary>
	int _camRecordFrame = -1;
	/// <summary>
	/// Replay frame wanted at the cursor, and the frame actually loaded into the texture (which may
	/// be a neighbour); -1 means none.
	/// </summary>
	int _camReplayFrame = -1;
	int _camReplayFrameReal = -1;
	bool _isPlaying;
	/// <summary>
	/// Tilt warning level in percent, always one of _balanceThresholdArray; 0 turns warnings and
	/// counting off.
	/// </summary>
	int _balanceThreshold;
	/// <summary>
	/// Sensor values at the moment the run starts; UpdateFragBalance derives its left/right offset
	/// from them.
	/// </summary>
	ushort[] _playStartValues = new ushort[10];
	/// <summary>
	/// Samples over the threshold so far, and the next buffer index still to be checked, so each
	/// sample is counted once.
	/// </summary>
	int _balExceedCount;
	int _balExceedCrawl;
	/// <summary>
	/// Returned by GetRecordValues for any index outside the buffer, so callers read zeros instead
	/// of checking bounds.
	/// </summary>
	ushort[] _zeroValues = new ushort[10];
	/// <summary>
	/// Latest values on device.
	/// If _isVerticalMode, it's reordered (static right side) to emulate horizontal mode. (See also _isVerticalMode)
	/// </summary>
	ushort[] _nowSensValues = new ushort[10];
	/// <summary>
	/// Temporary buffer space to swap values while copy internally.
	/// </summary>
	ushort[] _tmpSensValues = new ushort[8];

	const int RAW_POINT_POOL_SIZE = 100;

	/// <summary>
	/// Ring of RAW_POINT_POOL_SIZE entries, cleared and refilled by UpdateGlobal every frame.
	/// </summary>
	ReuseRingPool _rawPointPool;

	bool _balGraphOn = true;

	Vector2[] _rawPointLineSizes = new Vector2[3];
	Vector2[] _rawPointFrameSizes = new Vector2[3];

	/// <summary>
	/// Cycles 0..2 through switchByRawGraphMode.
	/// </summary>
	int _rawGraphMode;
	/// <summary>
	/// Zoom steps in percent; the zoom buttons move one step, and a snapZoom not in this list makes
	/// zoom-in restart at 100.
	/// </summary>
	readonly int[] _zooms = new int[] { 100, 150, 200, 250, 300, 400, 500, 600, 700, 800};

	const int COG_TRACK_POINT_POOL_SIZE = 200;

	void CogInvalidateLines() {
	}

	ReuseRingPool _cogTrackPointPool;
	/// <summary>
	/// Rotation offset 0..2 that decides which series is drawn in which COG slot.
	/// </summary>
	int _cogMainGraph;

	/// <summary>
	/// Refreshed by UpdateFragCog from the current layout; GetAnalyzeCogMovements uses half the
	/// width as its radius, so path lengths are in UI units of the trace area.
	/// </summary>
	Vector2[] _cogTrackRootSizes = new Vector2[3];
	Vector2[] _linePrefabSizeDeltas = new Vector2[3];

	Color[] _cogTrackBgRectColors;
	Color[] _cogTrackBgCircle1Colors;
	Color[] _cogTrackBgCircle2Colors;

	/// <summary>
	/// Accumulated COG path length per series for the current run, and the next buffer index not
	/// yet added.
	/// </summary>
	float[] _cogDeltaValue = new float[3];
	int _cogDeltaCrawl;
	/// <summary>
	/// Baseline taken from the first drawn point of a run (outside Analyze) and subtracted from
	/// every point, so the trace starts at the centre.
	/// </summary>
	Vector2[] _cogZeroVectors = new Vector2[3];
	bool _cogHasZeroVectors;

	bool _disIsAvgValid;
	/// <summary>
	/// Averages of the whole record and of its first fifth, per channel; only the first eight
	/// channels are summed. They are filled once after a run stops.
	/// </summary>
	float[] _disAvgValues1 = new float[10];
	float[] _disAvgValues2 = new float[10];

	bool _distrIsValueMode; // false -> percent mode
	bool _distrIsGraphOn = true;
	bool _distrIsLabelOn = true;

	bool _isSettingSoundSystem = true;
	bool _isSettingSoundBalance = true;
	bool _isSettingSoundCog = true;

	bool _isSettingBalanceVertical;
	bool _isSettingCogVertical;

	bool _isVerticalMode;

	/// <summary>
	/// Working data for the result screen, filled by RefreshFragAnalyzeResult and
	/// RefreshFragAnalyzePointing.
	/// </summary>
	AnalyzeDistData _analDistData = new AnalyzeDistData();
	AnalyzeCogData _analCogData = new AnalyzeCogData();
	AnalyzePointingData _analPointingData = new AnalyzePointingData();

	/// <summary>
	/// Preallocated ring of ten-value samples; Add hands back a reused array, so recording
	/// allocates nothing per sample.
	/// </summary>
	const int RECORD_BUFFER_SIZE = 180000;

	ReuseRingPool _recordBuffer;
	bool _ignoreTrackSliderChange;
	/// <summary>
	/// Index of the sample under the cursor, counted from the oldest sample in the buffer.
	/// </summary>
	int _cursorIndex;

	AnalyzeMode _analMode;
	bool _analIsPushUp;
	int _analSelectedPoint;
	bool _isAnalyzeDone;

	Thread encoderThread;

	/// <summary>
	/// Plain flags shared with the encoder thread: threadIsProcessing keeps its loop alive, and
	/// terminateThreadWhenDone lets it drain the queue and exit.
	/// </summary>
	bool threadIsProcessing;
	bool terminateThreadWhenDone;

	bool _isDragging;
	bool _isDragMoved;
	DragTarget _dragTarget;
	/// <summary>
	/// Drag start and current position; for Point drags they are local to the scale dummy, and for
	/// Span drags local to the unscaled root.
	/// </summary>
	Vector2 _dragBegin;
	Vector2 _dragFinal;
	Vector2 _localPos;
	Vector2 _screenPos;
	Vector2 _dragBeginScreen;

	SnapViewInfo _dragViewAnalConfig = new SnapViewInfo();
	SnapViewInfo _dragViewAnalPoint = new SnapViewInfo();

	AnalyzeStep _analPrevStep;

	float _audioWarningTime;

	/// <summary>
	/// Only the Analyze tab in Config or Pointing mode has a draggable view; in every other case
	/// this is null, and the touch handlers then do nothing.
	/// </summary>
	SnapViewInfo DragView {
		get {
			if (currFrag == Frag.Analyze) {
				switch (_analMode) {
					case AnalyzeMode.Config: {
						return _dragViewAnalConfig;
					}
					case AnalyzeMode.Pointing: {
						return _dragViewAnalPoint;
					}
				}
			}
			return null;
		}
	}

	/// <summary>
	/// One raw-graph sample: the weight, plotted point and connecting line for each of the three
	/// series.
	/// </summary>
	class RawPointData {
		public float[] weights = new float[3];
		public Vector2[] points = new Vector2[3];
		public RectTransform[] lines = new RectTransform[3];
	}

	/// <summary>
	/// One COG trace sample: the display position and connecting line for each of the three series.
	/// </summary>
	class CogTrackPointData {
		public Vector2[] posArray = new Vector2[3];
		public RectTransform[] rtmArray = new RectTransform[3];
	}

	/// <summary>
	/// outValue is the average percent share of total weight, refValue the target, delValue their
	/// difference, and grade the step derived from delValue.
	/// </summary>
	class AnalyzeDistPartData {
		public AnalyzeDistPart part;
		public float outValue;
		public float refValue;
		public float delValue;
		public int grade;
	}

	class AnalyzeDistData {
		public AnalyzeDistPartData[] partDatas;

		public AnalyzeDistData() {
			partDatas = new AnalyzeDistPartData[8];
			for (int i = 0; i < partDatas.Length; i++) {
				partDatas[i] = new AnalyzeDistPartData();
			}
		}
	}

	/// <summary>
	/// lens holds the COG path length per series, time the phase length in seconds, and divs the
	/// path length per second.
	/// </summary>
	class AnalyzeCogPhaseData {
		public AnalyzeCogPhase phase;
		public float time;
		public float[] lens = new float[3];
		public float[] divs = new float[3];
		public AnalyzeCogPhaseData() {
		}
	}

	class AnalyzeCogData {
		public AnalyzeCogPhaseData[] phaseDatas;
		public AnalyzeCogData() {
			phaseDatas = new AnalyzeCogPhaseData[2];
			for (int i = 0; i < phaseDatas.Length; i++) {
				phaseDatas[i] = new AnalyzeCogPhaseData();
			}
		}
	}

	class Line {
		public Vector2 v1;
		public Vector2 v2;
	}

	/// <summary>
	/// Geometry rebuilt by RefreshFragAnalyzePointing; the result screen reads these lines, so they
	/// reflect the markers as last drawn in pointing mode.
	/// </summary>
	class AnalyzePointingData {
		public Line line1 = new Line();
		public Line line2 = new Line();
		public Line line3 = new Line();
		public Line line4 = new Line();
		public Line line6 = new Line();
		public Line line7 = new Line();
		public Line line8 = new Line();
		public Line line9 = new Line();
		public Line lineA = new Line();
		public Line lineB = new Line();
		public Line lineC = new Line();
		public Line lineD = new Line();
		public Line lineE = new Line();
		public Line line0 = new Line();
	}

	/// <summary>
	/// Needs an AudioSource on the same GameObject; a null clip or a volume of zero or less plays
	/// nothing.
	/// </summary>
	private void PlaySound(AudioClip clip, float volume = 1) {
		if (clip != null && volume > 0) {
			AudioSource ins = GetComponent<AudioSource>();
			ins.PlayOneShot(clip, volume);
		}
	}

	/// <summary>
	/// One frame handed from the main thread to the encoder thread through frameQueue.
	/// </summary>
	class CameraRecordFrame {
		public string filePath;
		public int width;
		public int height;
		public Color32[] pixels;
	}

	/// <summary>
	/// Warning thresholds in percent of left/right imbalance, stepped through by
	/// OnEvent_BalanceThresholdClick; 0 disables the warning.
	/// </summary>
	static int[] _balanceThresholdArray = new int[] { 0, 3, 5, 7, 10, 15, 20, 25, 30, 40, 50 };

	/// <summary>
	/// snapZoom is a percent from _zooms, and snapSpan is the pan offset in unzoomed units
	/// (multiplied by the zoom when applied). The drag fields hold the state at the start of a
	/// drag.
	/// </summary>
	class SnapViewInfo {
		public int snapZoom = 100;
		public Vector2 snapSpan = Vector2.zero;
		public int dragPointIndex;
		public Vector2 dragPointOldPos;
		public RectTransform dragObject;
		public Vector2 dragSpanOldPos;
	}

	#region Refresh UI
	/// <summary>
	/// Rebuilds tab visibility, per-tab static content, the camera connection and the mode
	/// switches; call it after any change of tab, mode or setting.
	/// </summary>
	private void Refresh() {
		for (int i = 0; i < buttonTools.Length; i++) {
			if (buttonTools[i] != null) {
				UtilSetToolButtonColors(buttonTools[i], i, i == (int)currFrag);
			}
		}

		Util.UiActivate(switchByIsInReadyOrPlay, ( _isPlayPending || _isPlaying));

		for (int i = 0; i < fragRoots.Length; i++) {
			bool en;
			// The Summary tab shows the first five fragment roots together but only the Setting
			// control bar.
			if (currFrag == Frag.Summary) {
				en = i < 5;
				if (controlRoots[i] != null) {
					controlRoots[i].SetActive(i == (int)Frag.Setting);
				}
			} else {
				en = i == (int)currFrag;
				if (controlRoots[i] != null) {
					controlRoots[i].SetActive(en);
				}
			}
			if (fragRoots[i] != null) {
				fragRoots[i].SetActive(en);
			}

			if (!en) {
				continue;
			}

			// Only enabled fragments get their refresh; Summary refreshes each of the first five.
			switch ((Frag)i) {
				case Frag.User: {
					RefreshFragUser();
					break;
				}
				case Frag.Balance: {
					RefreshFragBalance();
					break;
				}
				case Frag.Cog: {
					RefreshFragCog();
					break;
				}
				case Frag.Distr: {
					RefreshFragDistr();
					break;
				}
				case Frag.Analyze: {
					RefreshFragAnalyze();
					break;
				}
				case Frag.Camera: {
					RefreshFragCamera();
					break;
				}
				case Frag.Setting: {
					RefreshFragSetting();
					break;
				}
			}
		}

		Util.UiSwitch(switchByRawGraphMode, _rawGraphMode);

		{
			// The replay image size follows the aspect ratio even while the replay is hidden.
			RectTransform rt = camReplayImage.GetComponent<RectTransform>();
			Vector2 newSize = Session.systemConfig.isCameraAspectRatio4Over3 ? camReplayImgSize4Over3 : camReplayImgSize16Over9;
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, newSize.x);
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newSize.y);
		}

		bool isNeedCamera = false;
		// The camera runs while a Balance, COG or Distribution run is counting down or recording
		// (for capture), always on the Camera tab, and on the Analyze tab in Measure or Config
		// mode.
		switch (currFrag) {
			case Frag.Balance:
			case Frag.Cog:
			case Frag.Distr: {
				if (_isPlayPending || _isPlaying) {
					isNeedCamera = true;
				}
				break;
			}
			case Frag.Camera: {
				isNeedCamera = true;
				break;
			}
			case Frag.Analyze: {
				switch (_analMode) {
					case AnalyzeMode.Config:
					case AnalyzeMode.Measure: {
						isNeedCamera = true;
						break;
					}
				}
				break;
			}
		}

		// Analyze uses the larger preview placement; other tabs use the smaller replay/record
		// placement.
		if (isNeedCamera) {
			if (currFrag == Frag.Analyze) {
				camPreview.localScale = Session.systemConfig.isCameraAspectRatio4Over3 ? camPreviewScale4Over3 : camPreviewScale16Over9;
				camPreview.localPosition = camPreviewPos;
			} else {
				camPreview.localScale = Session.systemConfig.isCameraAspectRatio4Over3 ? camReplayRecScale4Over3 : camReplayRecScale16Over9;
				camPreview.localPosition = camReplayRecPos;
			}
			camController.gameObject.SetActive(true);
			camController.Connect(false, _isCameraVFlip);
		} else {
			camController.Disconnect();
			camController.gameObject.SetActive(false);
		}

		Util.UiActivate(switchByCameraActive, (currFrag == Frag.Camera));
		Util.UiActivate(switchByAnalyzeActive, (currFrag == Frag.Analyze));
		Util.UiActivate(switchByCameraRequired, (currFrag == Frag.Camera || currFrag == Frag.Analyze || isNeedCamera));

		if (currFrag == Frag.Analyze) {
			Util.UiSwitch(switchByAnalyzeMode, (int)_analMode);
			Util.UiActivate(switchByAnalyzeControlActive, (_analMode == AnalyzeMode.Measure));
		}
	}

	/// <summary>
	/// Places a fragment frame: in Summary a 520-unit tile in a 2x2 grid around (0, 100), otherwise
	/// a 1040-unit panel centred at (0, 100). Analyze and Camera are never moved.
	/// </summary>
	void SetupFragFrame(Frag frag) {
		switch (frag) {
			case Frag.Analyze:
			case Frag.Camera: {
				return;
			}
		}

		GameObject di = fragRoots[(int)frag];
		if (di == null) {
			return;
		}
		RectTransform rt = di.GetComponent<RectTransform>();
		if (rt == null) {
			return;
		}

		Vector2 initialPos = new Vector2(0, 100);
		Vector2 sz = Vector2.zero;
		// For example, User in Summary ends at (-265, 365) and Distr at (265, -165); Setting has
		// no case and stays at (0, 100).
		if (currFrag == Frag.Summary) {
			sz = new Vector2(520f, 520f);
			switch (frag) {
				case Frag.User: {
					initialPos += new Vector2(-265, 265);
					break;
				}
				case Frag.Balance: {
					initialPos += new Vector2(265, 265);
					break;
				}
				case Frag.Cog: {
					initialPos += new Vector2(-265, -265);
					break;
				}
				case Frag.Distr: {
					initialPos += new Vector2(265, -265);
					break;
				}
			}
		} else {
			sz = new Vector2(1040f, 1040f);
		}

		rt.sizeDelta = sz;
		rt.anchoredPosition = initialPos;
	}

	private void RefreshFragUser() {
		SetupFragFrame(Frag.User);
		_Refresh_User();
	}

	private void RefreshFragBalance() {
		SetupFragFrame(Frag.Balance);

		Util.UiActivate(switchByBalanceGraphActive, _balGraphOn);
	}

	private void RefreshFragCog() {
		SetupFragFrame(Frag.Cog);

		for (int i = 0; i < this.cogTrackNames.Length; i++) {
			// Label per slot: the slot showing series 0 (both feet) has no label, series 1 is "Lt"
			// and series 2 is "Rt".
			int nm = (_cogMainGraph + i) % 3;
			cogTrackNames[i].text = (nm == 0 ? string.Empty : (nm == 1 ? "Lt" : "Rt"));
		}

		cogZoneValues[0].text = string.Format("{0}", Session.cogConfigBundle.zoneX1);
		cogZoneValues[1].text = string.Format("{0}", Session.cogConfigBundle.zoneX2);
		cogZoneValues[2].text = string.Format("{0}", Session.cogConfigBundle.zoneY1);
		cogZoneValues[3].text = string.Format("{0}", Session.cogConfigBundle.zoneY2);

	}

	/// <summary>
	/// Computes the averages once per run, only after it has stopped; _StartPlay clears
	/// _disIsAvgValid so the next stop recomputes them.
	/// </summary>
	private void _DisTryCalcAvgValues() {
		if (!_isPlayPending && !_isPlaying && !_disIsAvgValid) {
			_disIsAvgValid = true;
			for (int i = 0; i < 2; i++) {
				float[] values = i == 0 ? _disAvgValues1 : _disAvgValues2;
				Array.Clear(values, 0, values.Length);

				// Sample count; an empty buffer gives 0 here, which leaves both arrays at zero.
				int finalIndex = this.GetFinalIndex() + 1;
				if (i == 1) {
					// First 3s
					finalIndex = finalIndex * 3 / 15;
				}
				// The second pass averages only the first 3/15 of the samples, for example 180 of
				// 900.
				for (int j = 0; j < finalIndex; j++) {
					ushort[] nowValues = this.GetRecordValues(j);
					for (int k = 0; k < 8; k++) {
						values[k] += nowValues[k];
					}
				}

				if (finalIndex > 0) {
					float factor = 1.0f / finalIndex;
					for (int k = 0; k < 8; k++) {
						values[k] *= factor;
					}
				}
			}
		}
	}

	private void RefreshFragDistr() {
		SetupFragFrame(Frag.Distr);

		this._DisTryCalcAvgValues();

		// Averages are shown only while a replay is being built or is active; otherwise every
		// field reads n/a.
		bool isInReplaying = IsReplayBuilding() || IsReplayActive();
		if (!isInReplaying) {
			for (int i = 0; i < disAnalysisAvgValues.Length; i++) {
				disAnalysisAvgValues[i].text = "n/a";
			}
		} else {
			for (int i = 0; i < disAnalysisAvgValues.Length; i++) {
			// ii is the side's first sensor (0 or 4) and jj the item: for example i = 6 gives ii =
			// 4 and jj = 2, the sum of sensors 6 and 7. The 0.1 factor turns raw units into
			// weight.
			int ii = i / 4 * 4, jj = i & 3;
			float avg = 0;
			switch (jj) {
				case 0: {
					avg = _disAvgValues1[ii];
					break;
				}
				case 1: {
					avg = _disAvgValues1[ii + 1];
					break;
				}
				case 2: {
					avg = (_disAvgValues1[ii + 2] + _disAvgValues1[ii + 3]);
					break;
				}
				case 3: {
					avg = (_disAvgValues1[ii] + _disAvgValues1[ii + 1] + _disAvgValues1[ii + 2] + _disAvgValues1[ii + 3]);
					break;
				}
			}
				avg *= 0.1f;
				disAnalysisAvgValues[i].text = string.Format("{0:0.0}", avg);
			}
		}
	}

	private void RefreshFragAnalyze() {
		SetupFragFrame(Frag.Analyze);

		switch (_analMode) {
			case AnalyzeMode.Measure: {
				break;
			}
			case AnalyzeMode.Pointing: {
				RefreshFragAnalyzePointing();
				break;
			}
			case AnalyzeMode.Result: {
				RefreshFragAnalyzeResult();
				break;
			}
			case AnalyzeMode.Config: {
				RefreshFragAnalyzeConfig();
				break;
			}
		}
		analCameraAspectRatioLabel.text = Session.systemConfig.isCameraAspectRatio4Over3 ? "4:3" : "16:9";
		analPushUpButton.text = _analIsPushUp ? "Push-up (O)" : "Push-up (X)";
	}

	/// <summary>
	/// Converts a screen-space vector to centimetres using the reference lines from Config mode. x
	/// is divided by the pixels-per-cm of points 0 to 1 and y by that of points 2 to 3; for
	/// example, points 400 px apart at 40 cm make 10 px/cm, so (50, 0) is 5 cm.
	/// </summary>
	static float GetVectorLengthInCm(Vector2 vec) {
		float rH = (Session.analyzeConfig.points[1] - Session.analyzeConfig.points[0]).magnitude / Session.analyzeConfig.horiLenCm;
		float rV = (Session.analyzeConfig.points[3] - Session.analyzeConfig.points[2]).magnitude / Session.analyzeConfig.vertLenCm;
		vec.x /= rH;
		vec.y /= rV;
		return vec.magnitude;
	}

	static float GetLineLengthInCm(Vector2 v1, Vector2 v2) {
		return GetVectorLengthInCm(v2 - v1);
	}

	static float GetLineLengthInCm(Line line) {
		return GetLineLengthInCm(line.v1, line.v2);
	}

	/// <summary>
	/// Signed difference, so the sign tells which of the two lines is longer.
	/// </summary>
	static float GetLineLengthDiffInCm(Line line1, Line line2) {
		return GetLineLengthInCm(line1) - GetLineLengthInCm(line2);
	}

	/// <summary>
	/// Runs the analysis once, after a run has stopped at full length, then fills the result tables
	/// for the logged-in user.
	/// </summary>
	private void RefreshFragAnalyzeResult() {
		var cfg = Session.systemConfig;
		float dur = _playEndTime - _playStartTime;
		int totalSec = cfg.test1TotalSeconds;

		// Analysis needs a stopped run at least test1TotalSeconds long; _isAnalyzeDone keeps it
		// from repeating until _StartPlay resets it.
		if (!_isPlaying && !_isAnalyzeDone && dur >= totalSec) {
			int finalIndex = _recordBuffer.Size();

			// CALC COG
			for (int i = 0; i < 2; i++) {
				// Phase 0 is the eyes-open stand starting after Ready1, and phase 1 is the
				// eyes-closed stand that follows it.
				int s = (i == 0 ? cfg.test1Ready1Seconds : (cfg.test1Ready1Seconds + cfg.test1Stand1Seconds));
				int w = (i == 0 ? (cfg.test1Stand1Seconds) : (cfg.test1Stand2Seconds));

				// Seconds are mapped to indexes by assuming the samples are spread evenly over the
				// run: 3000 samples over 30 s with Ready1 5 and Stand1 10 give indexes 500 to
				// 1500.
				int s_i = Mathf.RoundToInt((finalIndex * s) / dur);
				int w_i = Mathf.RoundToInt((finalIndex * (s + w)) / dur);

				float[] lens = GetAnalyzeCogMovements(s_i, w_i);
				AnalyzeCogPhaseData phaseData = _analCogData.phaseDatas[i];
				phaseData.phase = (AnalyzeCogPhase)i;
				phaseData.lens = lens;
				phaseData.time = w;
				for (int k = 0; k < 3; k++) {
					phaseData.divs[k] = phaseData.lens[k] / phaseData.time;
				}
			}

			// CALC DIST
			{
				// The distribution window is the last test1DistrSeconds of the eyes-open stand;
				// with 5, 10 and 5 that is seconds 10 to 15.
				int s = cfg.test1Ready1Seconds + cfg.test1Stand1Seconds - cfg.test1DistrSeconds;
				int w = s + cfg.test1DistrSeconds;

				int s_i = Mathf.RoundToInt((finalIndex * s) / dur);
				int w_i = Mathf.RoundToInt((finalIndex * w) / dur);

				GetAnalyzeDistData(s_i, w_i);
			}

			_isAnalyzeDone = true;
		}

		if (string.IsNullOrEmpty(Session.selectedUserRegId)) {
			return;
		}

		// Throws if the selected id is not in usersByRegId, so login must go through one of the
		// user handlers.
		UserSchema user = Session.usersByRegId[Session.selectedUserRegId];
		analUserId.text = user.regId;
		analUserName.text = user.name;
		analUserGender.text = userGenderStrings[user.gender];
		analDate.text = Util.GetShortDateTimeText(_playClickTick, "-");

		// RefreshResultDistributionGraph
		for (int i = 0; i < 8; i++) {
			AnalyzeDistPartData dp = _analDistData.partDatas[i];
			analDisMvs[i].text = dp.outValue.ToString("0.0");
			analDisRvs[i].text = dp.refValue.ToString("0.0");
			analDisDvs[i].text = dp.delValue.ToString("0.0");
			analDisGrades[i].text = dp.grade.ToString();
			Image bgImage = analDisGrades[i].transform.parent.GetComponent<Image>();
			if (bgImage) {
				bgImage.color = analGradeColors[Mathf.Clamp(dp.grade, 1, 4) - 1];
			}
		}

		// RefreshCowAndResult
		{
			float cowLt1 = _analCogData.phaseDatas[0].lens[0];
			float cowRt1 = _analCogData.phaseDatas[0].lens[1];
			float cowHl1 = _analCogData.phaseDatas[0].lens[2];
			float cowLt2 = _analCogData.phaseDatas[1].lens[0];
			float cowRt2 = _analCogData.phaseDatas[1].lens[1];
			float cowHl2 = _analCogData.phaseDatas[1].lens[2];
			// Times are floored at 0.01 s so the per-second values below never divide by zero.
			float time1 = Mathf.Max(0.01f, _analCogData.phaseDatas[0].time);
			float time2 = Mathf.Max(0.01f, _analCogData.phaseDatas[1].time);

			// 0, 1, 2
			analCowV1s[0].text = cowLt1.ToString("0.0");
			analCowV2s[0].text = cowLt2.ToString("0.0");
			analCowDvs[0].text = (cowLt1 - cowLt2).ToString("0.0");
			analCowV1s[1].text = time1.ToString("0.0");
			analCowV2s[1].text = time2.ToString("0.0");
			analCowDvs[1].text = (time1 - time2).ToString("0.0");
			analCowV1s[2].text = (cowLt1 / time1).ToString("0.0");
			analCowV2s[2].text = (cowLt2 / time2).ToString("0.0");
			analCowDvs[2].text = ((cowLt1 / time1) - (cowLt2 / time2)).ToString("0.0");

			// 4, 5, 6
			analCowV1s[3].text = cowRt1.ToString("0.0");
			analCowV2s[3].text = cowRt2.ToString("0.0");
			analCowDvs[3].text = (cowRt1 - cowRt2).ToString("0.0");
			analCowV1s[4].text = (cowRt1 / time1).ToString("0.0");
			analCowV2s[4].text = (cowRt2 / time2).ToString("0.0");
			analCowDvs[4].text = ((cowRt1 / time1) - (cowRt2 / time2)).ToString("0.0");

			// 7, 8, 9
			analCowV1s[5].text = cowHl1.ToString("0.0");
			analCowV2s[5].text = cowHl2.ToString("0.0");
			analCowDvs[5].text = (cowHl1 - cowHl2).ToString("0.0");
			analCowV1s[6].text = (cowHl1 / time1).ToString("0.0");
			analCowV2s[6].text = (cowHl2 / time2).ToString("0.0");
			analCowDvs[6].text = ((cowHl1 / time1) - (cowHl2 / time2)).ToString("0.0");
		}

		// RefreshResultPointing
		{
			Vector2[] ps = Session.analyzePointing.points;
			AnalyzePointingData d = _analPointingData;
			// Raw distances between marker pairs, converted to centimetres with the Config
			// reference lines.
			analPointingVals[0].text = GetLineLengthInCm(ps[1], ps[4]).ToString("0.0"); // LtOut
			analPointingVals[1].text = GetLineLengthInCm(ps[2], ps[5]).ToString("0.0"); // RtOut
			analPointingVals[2].text = GetLineLengthInCm(ps[3], ps[4]).ToString("0.0"); // LtForf
			analPointingVals[3].text = GetLineLengthInCm(ps[3], ps[5]).ToString("0.0"); // RtForf
			analPointingVals[4].text = GetLineLengthInCm(ps[4], ps[7]).ToString("0.0"); // LtFav
			analPointingVals[5].text = GetLineLengthInCm(ps[5], ps[6]).ToString("0.0"); // RtFav
			analPointingVals[6].text = GetLineLengthInCm(ps[4], ps[6]).ToString("0.0"); // LtHl
			analPointingVals[7].text = GetLineLengthInCm(ps[5], ps[7]).ToString("0.0"); // RtHl
			analPointingVals[8].text = GetLineLengthInCm(ps[0], ps[3]).ToString("0.0");
			analPointingVals[9].text = GetLineLengthInCm(ps[4], ps[6]).ToString("0.0");
			analPointingVals[10].text = GetLineLengthInCm(ps[6], ps[8]).ToString("0.0");
			analPointingVals[11].text = GetLineLengthInCm(ps[1], ps[4]).ToString("0.0");

			Vector2 u, v;
			float[] mVals = new float[10];
			int[] grades = new int[6];
			// Measures 0..3 are left-minus-right length differences of the paired lines built in
			// RefreshFragAnalyzePointing.
			mVals[0] = GetLineLengthDiffInCm(d.line1, d.line2);
			mVals[1] = GetLineLengthDiffInCm(d.line3, d.line4);
			mVals[2] = GetLineLengthDiffInCm(d.line6, d.line7);
			mVals[3] = GetLineLengthDiffInCm(d.line8, d.line9);
			// lineA and lineB run through markers 4 and 5, parallel to the reference line;
			// projecting lineB's start onto lineA gives their perpendicular gap. lineC and lineD
			// do the same for markers 6 and 7.
			GetPerpendicularLimitedLinePoints(d.lineA.v1, d.lineA.v2, d.lineB.v1, out u, out v);
			mVals[4] = GetLineLengthInCm(u, v);
			GetPerpendicularLimitedLinePoints(d.lineC.v1, d.lineC.v2, d.lineD.v1, out u, out v);
			mVals[5] = GetLineLengthInCm(u, v);
			// lineE is the perpendicular from marker 0 down to the reference line; the next four
			// measures are lengths as percentages of it.
			float totalWidth = GetLineLengthInCm(d.lineE.v1, d.lineE.v2);
			mVals[6] = GetLineLengthInCm(Session.analyzePointing.points[0], Session.analyzePointing.points[3]) / totalWidth * 100;
			mVals[7] = GetLineLengthInCm(Session.analyzePointing.points[4], Session.analyzePointing.points[6]) / totalWidth * 100;
			mVals[8] = GetLineLengthInCm(Session.analyzePointing.points[6], Session.analyzePointing.points[8]) / totalWidth * 100;
			mVals[9] = GetLineLengthInCm(Session.analyzePointing.points[1], Session.analyzePointing.points[4]) / totalWidth * 100;
			for (int i = 0; i < 10; i++) {
				analPointingMvs[i].text = mVals[i].ToString("0.0");
			}

			// Only the first six measures are graded: |m| <= 1 gives grade 1, <= 3 grade 2, <= 5
			// grade 3, and larger grade 4. For example, 2.4 cm is grade 2.
			for (int i = 0; i < 6; i++) {
				float f = Mathf.Abs(mVals[i]);
				int grade = f <= 1.0f ? 1 :
					f <= 3.0f ? 2 :
					f <= 5.0f ? 3 :
					4;
				grades[i] = grade;
				analPointingGrades[i].text = grade.ToString();
				Image bgImage = analPointingGrades[i].transform.parent.GetComponent<Image>();
				if (bgImage) {
					bgImage.color = analGradeColors[Mathf.Clamp(grade, 1, 4) - 1];
				}
			}

			// Every muscle image is first reset to the base grade colour.
			for (int i = 0; i < analMuscles.Length; i++) {
				AnalMuscle m = analMuscles[i];
				Color c = analMuscleGradeColors[0];
				for (int j = 0; j < m.imagesLt.Length; j++) {
					m.imagesLt[j].color = c;
				}
				for (int j = 0; j < m.imagesRt.Length; j++) {
					m.imagesRt[j].color = c;
				}
			}

			// Twelve grades in the order of analMuscleSimpleImages: four pointing differences,
			// four forefoot distribution grades, two perpendicular offsets, then the two heel
			// distribution grades.
			int[] muscleGrades = new int[12] {
				grades[0],
				grades[1],
				grades[2],
				grades[3],
				_analDistData.partDatas[1].grade,
				_analDistData.partDatas[2].grade,
				_analDistData.partDatas[5].grade,
				_analDistData.partDatas[6].grade,
				grades[4],
				grades[5],
				_analDistData.partDatas[3].grade,
				_analDistData.partDatas[7].grade,
			};
			for (int i = 0; i < 12; i++) {
				int g = muscleGrades[i];
				Color c = analGradeColors[Mathf.Clamp(g, 1, 4) - 1];
				analMuscleSimpleImages[i].color = new Color(c.r, c.g, c.b, 0.7f);
			}
		}
	}

	/// <summary>
	/// Draws the four reference markers and the two lines between them, then applies zoom and pan
	/// to the photo and to its scale dummy together, so touch coordinates stay aligned.
	/// </summary>
	private void RefreshFragAnalyzeConfig() {
		for (int i = 0; i < 4; i++) {
			RectTransform rt = analConfigPoints[i];
			rt.anchoredPosition = Session.analyzeConfig.points[i];
			Image img = rt.GetComponent<Image>();
			if (img != null) {
				img.color = (i == _analSelectedPoint) ? analPointColorActive : analPointColorGrayed;
			}
			Transform round = rt.Find("TouchArea");
			if (round != null) {
				round.gameObject.SetActive(i == _analSelectedPoint);
			}
		}

		// Line i joins points 2i and 2i+1. Each line is a rect sized along its vertical axis,
		// centred at the midpoint and rotated by -atan2(dx, dy); for example, dlt (100, 0) gives
		// -90 degrees and the line lies horizontal.
		for (int i = 0; i < 2; i++) {
			Vector2 v1 = Session.analyzeConfig.points[i + i];
			Vector2 v2 = Session.analyzeConfig.points[i + i + 1];
			Vector2 dlt = v2 - v1;
			RectTransform trm = this._analConfigLines[i];
			trm.anchoredPosition = (v1 + v2) * 0.5f;
			trm.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, dlt.magnitude);
			trm.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(dlt.x, dlt.y) * -Mathf.Rad2Deg);
		}

		SnapViewInfo ac = _dragViewAnalConfig;
		RectTransform cirt = analConfigImage.GetComponent<RectTransform>();
		RectTransform cirdt = analConfigScaleDummy;
		// Above 100 % the pan offset is scaled by the zoom as well; at 100 % the view is reset so
		// leftover pan has no effect.
		if (ac.snapZoom > 100) {
			float f = ac.snapZoom / 100.0f;
			Vector3 s = new Vector3(f, f, 1);
			Vector2 sp = ac.snapSpan * f;
			cirt.localScale = s;
			cirt.anchoredPosition = sp;
			cirdt.localScale = s;
			cirdt.anchoredPosition = sp;
		} else {
			cirt.localScale = Vector3.one;
			cirt.anchoredPosition = Vector2.zero;
			cirdt.localScale = Vector3.one;
			cirdt.anchoredPosition = Vector2.zero;
		}

		analConfigHoriLen.text = string.Format("{0:0.00}", Session.analyzeConfig.horiLenCm);
		analConfigVertLen.text = string.Format("{0:0.00}", Session.analyzeConfig.vertLenCm);
	}

	#region Pointing
	RectTransform[] _analConfigLines;
	RectTransform[] _analPointLines;

	/// <summary>
	/// Builds a 720-unit segment through the point, parallel to the base line, slid along its own
	/// direction to x = 0. For example, base direction (1, 0) and point (50, 30) give (-360, 30) to
	/// (360, 30); a near-vertical direction just sets x to 0.
	/// </summary>
	static void GetParallelLinePoints(Vector2 baseL, Vector2 baseR, Vector2 point, out Vector2 outL, out Vector2 outR) {
		float extents = 360;
		Vector2 dir = (baseR - baseL).normalized;
		Vector2 final = point;
		if (Mathf.Abs(dir.x) >= 0.001f) {
			final = final + dir * (-final.x / dir.x);
		} else {
			final.x = 0;
		}
		outL = final - dir * extents;
		outR = final + dir * extents;
	}

	/// <summary>
	/// Same idea along the normal: a 1280-unit segment through the point, perpendicular to the
	/// base, slid to y = 0.
	/// </summary>
	static void GetPerpendicularLinePoints(Vector2 baseL, Vector2 baseR, Vector2 point, out Vector2 outT, out Vector2 outB) {
		float extents = 640;
		Vector2 dir = (baseR - baseL).normalized;
		Vector2 normal = new Vector2(-dir.y, dir.x);
		Vector2 final = point;
		if (Mathf.Abs(normal.y) >= 0.001f) {
			final = final + normal * (-final.y / normal.y);
		} else {
			final.y = 0;
		}
		outT = final + normal * extents;
		outB = final - normal * extents;
	}

	/// <summary>
	/// Projects the point onto the infinite base line: outB is the foot and outT the point itself.
	/// For base (0,0) to (10,0) and point (3,4), outB is (3,0) and the length is 4.
	/// </summary>
	static void GetPerpendicularLimitedLinePoints(Vector2 baseL, Vector2 baseR, Vector2 point, out Vector2 outT, out Vector2 outB) {
		Vector2 baseV = (baseR - baseL).normalized;
		Vector2 checkV = point - baseL;
		float dotProduct = Vector2.Dot(baseV, checkV);
		outB = baseL + baseV * dotProduct;
		outT = point;
	}

	/// <summary>
	/// Positions the pointing markers and rebuilds all 14 measurement lines in _analPointingData;
	/// the count must equal the 14 instances made in InitAnalPrefabs.
	/// </summary>
	private void RefreshFragAnalyzePointing() {
		AnalyzePointingSchema pt = Session.analyzePointing;
		// analPointPoints needs at least as many entries as the schema has points.
		for (int i = 0; i < pt.points.Length; i++) {
			RectTransform rt = analPointPoints[i];
			rt.anchoredPosition = pt.points[i];
			Image img = rt.GetComponent<Image>();
			if (img != null) {
				img.color = (i == _analSelectedPoint) ? analPointColorActive : analPointColorGrayed;
			}
			Transform round = rt.Find("TouchArea");
			if (round != null) {
				round.gameObject.SetActive(i == _analSelectedPoint);
			}
		}

		int count = 14;
		for (int i = 0; i < count; i++) {
			Line line;
			switch (i) {
				case 0: { // LTen
					line = _analPointingData.line1;
					line.v1 = pt.points[1];
					line.v2 = pt.points[4];
					break;
				}
				case 1: { // RTen
					line = _analPointingData.line2;
					line.v1 = pt.points[2];
					line.v2 = pt.points[5];
					break;
				}
				case 2: { // LTfo
					line = _analPointingData.line3;
					line.v1 = pt.points[3];
					line.v2 = pt.points[4];
					break;
				}
				case 3: { // RTfo
					line = _analPointingData.line4;
					line.v1 = pt.points[3];
					line.v2 = pt.points[5];
					break;
				}
				case 4: { // LTfa
					line = _analPointingData.line6;
					line.v1 = pt.points[4];
					line.v2 = pt.points[7];
					break;
				}
				case 5: { // RTfa
					line = _analPointingData.line7;
					line.v1 = pt.points[5];
					line.v2 = pt.points[6];
					break;
				}
				case 6: { // LThe
					line = _analPointingData.line8;
					line.v1 = pt.points[4];
					line.v2 = pt.points[6];
					break;
				}
				case 7: { // RThe
					line = _analPointingData.line9;
					line.v1 = pt.points[5];
					line.v2 = pt.points[7];
					break;
				}
				// Cases 8..11 draw guides parallel to the Config reference line through markers 4
				// to 7, and case 12 drops the perpendicular from marker 0 onto it.
				case 8: {
					line = _analPointingData.lineA;
					GetParallelLinePoints(Session.analyzeConfig.points[0], Session.analyzeConfig.points[1], pt.points[4], out line.v1, out line.v2);
					break;
				}
				case 9: {
					line = _analPointingData.lineB;
					GetParallelLinePoints(Session.analyzeConfig.points[0], Session.analyzeConfig.points[1], pt.points[5], out line.v1, out line.v2);
					break;
				}
				case 10: {
					line = _analPointingData.lineC;
					GetParallelLinePoints(Session.analyzeConfig.points[0], Session.analyzeConfig.points[1], pt.points[6], out line.v1, out line.v2);
					break;
				}
				case 11: {
					line = _analPointingData.lineD;
					GetParallelLinePoints(Session.analyzeConfig.points[0], Session.analyzeConfig.points[1], pt.points[7], out line.v1, out line.v2);
					break;
				}
				case 12: {
					line = _analPointingData.lineE;
					GetPerpendicularLimitedLinePoints(Session.analyzeConfig.points[0], Session.analyzeConfig.points[1], pt.points[0], out line.v1, out line.v2);
					break;
				}
				case 13: {
					line = _analPointingData.line0;
					line.v1 = Session.analyzeConfig.points[0];
					line.v2 = Session.analyzeConfig.points[1];
					break;
				}
				default: {
					continue;
				}
			}

			Vector2 diff = line.v2 - line.v1;

			RectTransform trm = this._analPointLines[i];
			trm.anchoredPosition = (line.v1 + line.v2) * 0.5f;
			trm.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, diff.magnitude);
			trm.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(diff.x, diff.y) * -Mathf.Rad2Deg);
		}

		SnapViewInfo ap = _dragViewAnalPoint;
		RectTransform prt = analPointImage.GetComponent<RectTransform>();
		RectTransform prdt = analPointScaleDummy;
		// Zoom and pan for the pointing view, applied exactly as in RefreshFragAnalyzeConfig.
		if (ap.snapZoom > 100) {
			float f = ap.snapZoom / 100.0f;
			Vector3 s = new Vector3(f, f, 1);
			Vector2 sp = ap.snapSpan * f;
			prt.localScale = s;
			prt.anchoredPosition = sp;
			prdt.localScale = s;
			prdt.anchoredPosition = sp;
		} else {
			prt.localScale = Vector3.one;
			prt.anchoredPosition = Vector2.zero;
			prdt.localScale = Vector3.one;
			prdt.anchoredPosition = Vector2.zero;
		}
	}
	#endregion

	private void RefreshFragCamera() {
		SetupFragFrame(Frag.Camera);
	}

	private void RefreshFragSetting() {
		SetupFragFrame(Frag.Setting);
		settingBalanceIsVerticalText.text = string.Format("Balance Vertical : {0}", _isSettingBalanceVertical ? "ON" : "OFF");
		settingCogIsVerticalText.text = string.Format("COG Vertical : {0}", _isSettingCogVertical ? "ON" : "OFF");
		settingSoundSystemText.text = string.Format("System Alert : {0}", (_isSettingSoundSystem ? "ON" : "OFF"));
		settingSoundBalanceText.text = string.Format("Balance Alert : {0}", (_isSettingSoundBalance ? "ON" : "OFF"));
		settingSoundCogText.text = string.Format("Cog Alert : {0}", (_isSettingSoundCog ? "ON" : "OFF"));
	}
	#endregion Refresh UI

	#region Init Methods
	/// <summary>
	/// Creates the line instances once, hides the templates, and inserts each copy at the
	/// template's sibling position so the copies keep the template's place in drawing order.
	/// </summary>
	private void InitAnalPrefabs() {
		if (analConfigLinePrefab != null) {
			int sib = analConfigLinePrefab.GetSiblingIndex();
			analConfigLinePrefab.gameObject.SetActive(false);

			// should be 2
			if (_analConfigLines == null) {
				_analConfigLines = new RectTransform[2];
				for (int i = 0; i < _analConfigLines.Length; i++) {
					_analConfigLines[i] = Instantiate(analConfigLinePrefab, analConfigRoot);
					_analConfigLines[i].SetSiblingIndex(sib + i);
					_analConfigLines[i].gameObject.SetActive(true);
				}
			}
		}

		if (analPointLinePrefab != null) {
			int sib = analPointLinePrefab.GetSiblingIndex();
			analPointLinePrefab.gameObject.SetActive(false);

			if (_analPointLines == null) {
				int cnt = 14;
				_analPointLines = new RectTransform[cnt];
				for (int i = 0; i < _analPointLines.Length; i++) {
					_analPointLines[i] = Instantiate(analPointLinePrefab, analPointRoot);
					_analPointLines[i].SetSiblingIndex(sib + i);
					_analPointLines[i].gameObject.SetActive(true);
				}
			}
		}
	}

	/// <summary>
	/// Builds the raw-graph pool once: each entry gets one hidden line per series under the
	/// matching root, with its transform reset.
	/// </summary>
	private void InitRawPointPool() {
		if (_rawPointPool == null) {
			RawPointData[] arr = new RawPointData[RAW_POINT_POOL_SIZE];
			for (int i = 0; i < RAW_POINT_POOL_SIZE; i++) {
				arr[i] = new RawPointData();
			}
			_rawPointPool = new ReuseRingPool(arr);

			for (int i = 0; i < 3; i++) {
				rawLinePrefabs[i].gameObject.SetActive(false);
			}

			for (int i = 0; i < RAW_POINT_POOL_SIZE; i++) {
				RawPointData nowData = (_rawPointPool.Pool[i] as RawPointData);

				for (int j = 0; j < 3; j++) {
					if (nowData.lines[j] == null) {
						nowData.lines[j] = Instantiate(rawLinePrefabs[j], rawLineRoots[j].transform);
					}

					nowData.lines[j].gameObject.SetActive(false);

					nowData.lines[j].localScale = Vector3.one;
					nowData.lines[j].localPosition = Vector3.zero;
					nowData.lines[j].localRotation = Quaternion.identity;
				}
			}
		}
	}

	/// <summary>
	/// Caches the nine starting background colours as three per series, so UpdateFragCog can
	/// recolour the slots as they rotate. It then builds the trace pool and ends with it empty.
	/// </summary>
	private void InitCogTrackPointPool() {
		_cogTrackBgRectColors = new Color[3];
		_cogTrackBgCircle1Colors = new Color[3];
		_cogTrackBgCircle2Colors = new Color[3];
		for (int i = 0; i < 3; i++) {
			_cogTrackBgRectColors[i] = cogTrackBgs[i * 3 + 0].color;
			_cogTrackBgCircle1Colors[i] = cogTrackBgs[i * 3 + 1].color;
			_cogTrackBgCircle2Colors[i] = cogTrackBgs[i * 3 + 2].color;
		}

		if (_cogTrackPointPool == null) {
			CogTrackPointData[] arr = new CogTrackPointData[COG_TRACK_POINT_POOL_SIZE];
			for (int i = 0; i < COG_TRACK_POINT_POOL_SIZE; i++) {
				arr[i] = new CogTrackPointData();
			}
			_cogTrackPointPool = new ReuseRingPool(arr);
		}

		int[] sibs = new int[3];

		for (int i = 0; i < 3; i++) {
			sibs[i] = cogTrackLinePrefabs[i].GetSiblingIndex();
		}
		for (int i = 0; i < 3; i++) {
			cogTrackLinePrefabs[i].gameObject.SetActive(false);
		}

		for (int i = 0; i < COG_TRACK_POINT_POOL_SIZE; i++) {
			CogTrackPointData nowData = (_cogTrackPointPool.Pool[i] as CogTrackPointData);

			for (int j = 0; j < 3; j++) {
				if (nowData.rtmArray[j] == null) {
					nowData.rtmArray[j] = Instantiate(cogTrackLinePrefabs[j], cogTrackLineParents[j]);
					// Copies are stacked after the template's sibling index in creation order.
					nowData.rtmArray[j].SetSiblingIndex(sibs[j] + i);
				}

				nowData.rtmArray[j].gameObject.SetActive(false);

				nowData.rtmArray[j].localScale = Vector3.one;
				nowData.rtmArray[j].localPosition = Vector3.zero;
				nowData.rtmArray[j].localRotation = Quaternion.identity;
			}
		}

		_cogTrackPointPool.Clear();
	}

	/// <summary>
	/// Allocates every sample array up front: 180000 arrays of ten values.
	/// </summary>
	private void InitRecordBuffer() {
		ushort[][] arr = new ushort[RECORD_BUFFER_SIZE][];
		for (int i = 0; i < RECORD_BUFFER_SIZE; i++) {
			arr[i] = new ushort[10];
		}

		_recordBuffer = new ReuseRingPool(arr);
	}
	#endregion Init Methods

	#region Data Access Utility
	/// <summary>
	/// Index 0 is the oldest sample at Back, and indexes wrap modulo the buffer size; for example,
	/// Back 179990 with index 15 reads slot 5. Out-of-range indexes return the zero array.
	/// </summary>
	private ushort[] GetRecordValues(int index) {
		if (index < 0 || index >= _recordBuffer.Size()) {
			return _zeroValues;
		}

		return (_recordBuffer.Pool[(_recordBuffer.Back + index) % RECORD_BUFFER_SIZE] as ushort[]);
	}

	private int GetCursorIndex() {
		return _cursorIndex;
	}

	/// <summary>
	/// -1 when the buffer is empty.
	/// </summary>
	private int GetFinalIndex() {
		return _recordBuffer.Size() - 1;
	}

	private ushort[] GetCursorValues(int offset = 0) {
		return GetRecordValues(GetCursorIndex() + offset);
	}

	/// <summary>
	/// Sensors 0..3 are the left foot and 4..7 the right; raw units are tenths, so 200+150+300+350
	/// gives 100.0.
	/// </summary>
	private static float GetWeightLt(ushort[] values) {
		return (values[0] + values[1] + values[2] + values[3]) * 0.1f;
	}

	private static float GetWeightRt(ushort[] values) {
		return (values[4] + values[5] + values[6] + values[7]) * 0.1f;
	}

	private static float GetWeight(ushort[] values) {
		return (values[0] + values[1] + values[2] + values[3] + values[4] + values[5] + values[6] + values[7]) * 0.1f;
	}

	private float GetCursorWeightLt(int offset = 0) {
		return GetWeightLt(this.GetCursorValues(offset));
	}

	private float GetCursorWeightRt(int offset = 0) {
		return GetWeightRt(this.GetCursorValues(offset));
	}

	private float GetCursorWeight(int offset = 0) {
		return GetWeight(this.GetCursorValues(offset));
	}
	#endregion Data Access Utility

	#region MonoBehaviour event hooks
	/// <summary>
	/// Interop and the session data must load before the buffers and pools are built, and Refresh
	/// comes last because it reads all of them.
	/// </summary>
	void Start() {
		Interop.InitSystem();
		Session.LoadSystemConfig();
		Session.LoadAllConfigBundles();
		Session.LoadAllUsers();

		InitRecordBuffer();
		InitAnalPrefabs();
		InitRawPointPool();
		InitCogTrackPointPool();

		// Expects a parenthesised part in the version name; the text inside is shown, and a "cf"
		// suffix in any case turns on the camera flip.
		string nwVersion = Interop.Instance.CallGetVersionName();
		int nwp0 = nwVersion.IndexOf('(');
		int nwp1 = nwVersion.IndexOf(')');
		string vnm = nwVersion.Substring(nwp0 + 1, nwp1 - nwp0 - 1);
		toolLabelVersionName.text = vnm;
		_isCameraVFlip = vnm.EndsWith("cf", StringComparison.OrdinalIgnoreCase);

		_isInit = true;
		Refresh();
	}

	void OnEnable() {
		if (_isInit) {
			if (_isPlaying) {

			}
		}
	}

	/// <summary>
	/// Stops the camera and asks the encoder thread to drain its queue and exit.
	/// </summary>
	void OnDisable() {
		if (camController) {
			camController.Disconnect();
			camController.gameObject.SetActive(false);
		}
		terminateThreadWhenDone = true;
	}
	#endregion MonoBehaviour event hooks

	#region Sensor Value Update
	/// <summary>
	/// Maps the device state to an index into connImages; a disconnected or unknown state also
	/// zeroes the battery.
	/// </summary>
	private void UpdateSensorStatus() {
		int status;
		switch (Interop.Instance.GetDeviceStatus()) {
			case Interop.DeviceStatus.Disconnected: {
				status = 0;
				Session.battery = 0;
				break;
			}
			case Interop.DeviceStatus.Connecting: {
				status = 1;
				break;
			}
			case Interop.DeviceStatus.Connected: {
				status = 2;
				break;
			}
			case Interop.DeviceStatus.Running: {
				status = 3;
				break;
			}
			case Interop.DeviceStatus.Delay: {
				status = 4;
				break;
			}
			default: {
				status = 0;
				break;
			}
		}

		uiConnImage.sprite = connImages[status];
	}

	/// <summary>
	/// Drains every pending sample string this frame, so several samples may be recorded per frame.
	/// The cursor slider is then synced.
	/// </summary>
	private void UpdateSensorValues() {
		Interop.DeviceStatus status = Interop.Instance.GetDeviceStatus();

		for (string sensorValues = Interop.Instance.GetDeviceValues(); sensorValues != null; sensorValues = Interop.Instance.GetDeviceValues()) {
			for (int i = 0; i < _nowSensValues.Length; i++) {
				// Each value is four hex digits, so a sample string needs at least 40 characters;
				// for example "03E8" is 1000, which reads as 100.0 kg.
				_nowSensValues[i] = (ushort)int.Parse(sensorValues.Substring(i * 4, 4), NumberStyles.HexNumber);
			}

			// Swaps positions 2,3 with 4,5 so vertical mode reads like horizontal mode, as the
			// field comment on _nowSensValues describes.
			if (_isVerticalMode) {
				Array.Copy(_nowSensValues, _tmpSensValues, 8);

				_nowSensValues[0] = _tmpSensValues[0];
				_nowSensValues[1] = _tmpSensValues[1];
				_nowSensValues[2] = _tmpSensValues[4];
				_nowSensValues[3] = _tmpSensValues[5];
				_nowSensValues[4] = _tmpSensValues[2];
				_nowSensValues[5] = _tmpSensValues[3];
				_nowSensValues[6] = _tmpSensValues[6];
				_nowSensValues[7] = _tmpSensValues[7];
			}

			int totalSum = 0;
			for (int i = 0; i < 8; i++) {
				totalSum += _nowSensValues[i];
			}
			// Noise floor: a total of 5 or less (raw sum up to 50) zeroes the eight pressure
			// values and value 8, while value 9 (battery) is kept.
			if (totalSum * 0.1f <= 5) {
				for (int i = 0; i < 8; i++) {
					_nowSensValues[i] = 0;
				}
				_nowSensValues[8] = 0;
			}

			if (_isPlaying) {
				ushort[] newNow = (_recordBuffer.Add() as ushort[]);
				System.Array.Copy(_nowSensValues, newNow, newNow.Length);

				// The cursor follows the newest sample while there are fewer than 10, or when it
				// is already within 95 % of the end. For example, size 1000 and cursor 950 gives
				// 951/999 ≈ 0.952, so it jumps to 999; a cursor scrubbed further back stays put.
				int size = _recordBuffer.Size();
				if (size < 10) {
					_cursorIndex = size - 1;
				} else {
					float ratio = (float)(_cursorIndex + 1) / (size - 1);
					if (ratio >= 0.95f) {
						_cursorIndex = size - 1;
					}
				}
			}

			if (_isPlaying) {
				Session.staticWeight = _nowSensValues[8] * 0.1f;
			}
			if (status == Interop.DeviceStatus.Running) {
				Session.battery = _nowSensValues[9];
			}
		}

		// The guard makes OnEvent_TrackSliderChange ignore this change made by code.
		this._ignoreTrackSliderChange = true;
		{
			var size = _recordBuffer.Size();
			if (size < 10) {
				this.trackSlider.value = 1.0f;
			} else {
				this.trackSlider.value = (float)_cursorIndex / (size - 1);
			}
		}
		this._ignoreTrackSliderChange = false;
	}

	/// <summary>
	/// px is right minus left ((rt+rc) - (lt+lc)) and py is front minus rear ((lt+rt) - (lc+rc)).
	/// For lt 10, rt 30, lc 10, rc 10 it gives (20, 20).
	/// </summary>
	private static Vector2 CalcSensorVector(float lt, float rt, float lc, float rc) {
		float px = (rt - lt + rc - lc);
		float py = (lt - lc + rt - rc);
		return new Vector2(px, py);
	}

	/// <summary>
	/// The display position is the sensor vector divided by weight * ratioByWeight, scaled by
	/// frameRadius, minus zeroVector. For (20, 20), weight 60, ratio 1 and radius 100, that is
	/// (33.3, 33.3). Visible means inside the square of half-size frameRadius; inside means within
	/// the zone box scaled by the radius.
	/// </summary>
	private static void CalcCogPointInfo(float frameRadius, float ratioByWeight, float zoneX1, float zoneX2, float zoneY1, float zoneY2, float lt, float rt, float lc, float rc, Vector2 zeroVector, out bool isVisible, out bool isInside, out Vector2 displayPos) {
		float weight = lt + rt + lc + rc;
		Vector2 vector = CalcSensorVector(lt, rt, lc, rc);
		float ratioWeight = weight * ratioByWeight;
		float vectorLength = vector.magnitude;
		// With no load the vector is zero, so the position falls back to zero and no division by a
		// zero weight happens.
		bool isNonZero = vectorLength >= 0.00001f;
		float vectorLengthInv = isNonZero ? (1.0f / vectorLength) : (1.0f);
		Vector2 unit = vector * vectorLengthInv;
		Vector2 displayPos2 = isNonZero ? (unit * (vectorLength / ratioWeight)) : (Vector2.zero);
		displayPos2 *= frameRadius;
		displayPos2 -= zeroVector;

		isVisible = (Mathf.Max(Mathf.Abs(displayPos2.x), Mathf.Abs(displayPos2.y)) <= frameRadius);

		Vector2 minPoint = new Vector2(frameRadius * zoneX1, frameRadius * zoneY1);
		Vector2 maxPoint = new Vector2(frameRadius * zoneX2, frameRadius * zoneY2);
		isInside = (displayPos2.x >= minPoint.x && displayPos2.x <= maxPoint.x && displayPos2.y >= minPoint.y && displayPos2.y <= maxPoint.y);

		displayPos = displayPos2;
	}

	/// <summary>
	/// Starts a gesture. A touch within 100 units of the selected marker drags it; otherwise the
	/// touch pans when zoomed, or waits to select the nearest marker on release. An unfinished drag
	/// is ended first.
	/// </summary>
	public void OnTouchBegin(Vector2 localPos, Vector2 screenPos) {
		SnapViewInfo drv = DragView;
		if (drv == null) {
			return;
		}

		if (_isDragging) {
			this.OnTouchEnd(this._localPos, this._screenPos);
		}
		_localPos = localPos;
		_screenPos = screenPos;
		_dragBeginScreen = screenPos;
		_isDragMoved = false;

		drv.dragPointIndex = _analSelectedPoint;
		if (_analMode == AnalyzeMode.Config) {
			drv.dragObject = analConfigPoints[drv.dragPointIndex];
			drv.dragPointOldPos = Session.analyzeConfig.points[drv.dragPointIndex];
		} else if (_analMode == AnalyzeMode.Pointing) {
			drv.dragObject = analPointPoints[drv.dragPointIndex];
			drv.dragPointOldPos = Session.analyzePointing.points[drv.dragPointIndex];
		} else {
			return;
		}

		// localPos <<-->> anchoredPos
		float touchedDist = (localPos - drv.dragPointOldPos).magnitude;
		if (touchedDist <= 100) {
			_dragBegin = _dragFinal = localPos;
			_isDragging = true;
			_dragTarget = DragTarget.Point;
		} else {
			if (drv.snapZoom > 100) {
				drv.dragSpanOldPos = drv.snapSpan;
				_dragBegin = _dragFinal = screenPos;
				_isDragging = true;
				_dragTarget = DragTarget.Span;
			} else {
				_isDragging = true;
				_dragTarget = DragTarget.Select;
			}
		}
	}

	/// <summary>
	/// A release without movement selects the marker nearest the last stored position (4 in Config,
	/// 10 in Pointing), then redraws.
	/// </summary>
	public void OnTouchEnd(Vector2 localPos, Vector2 screenPos) {
		SnapViewInfo drv = DragView;
		if (drv == null) {
			return;
		}

		if (!_isDragging) {
			return;
		}

		if (!_isDragMoved) {
			int touchedIndex = -1;
			float minDist = float.MaxValue;
			switch (_analMode) {
				case AnalyzeMode.Config: {
					for (int i = 0; i < 4; i++) {
						float tt = (Session.analyzeConfig.points[i] - _localPos).magnitude;
						if (tt < minDist) {
							touchedIndex = i;
							minDist = tt;
						}
					}
					_analSelectedPoint = touchedIndex;
					break;
				}
				case AnalyzeMode.Pointing: {
					for (int i = 0; i < 10; i++) {
						float tt = (Session.analyzePointing.points[i] - _localPos).magnitude;
						if (tt < minDist) {
							touchedIndex = i;
							minDist = tt;
						}
					}
					_analSelectedPoint = touchedIndex;
					break;
				}
			}
		}

		_isDragging = false;
		Refresh();
	}

	/// <summary>
	/// Movement under 10 units from the start is ignored, so a small jitter still counts as a tap.
	/// </summary>
	public void OnTouchMove(Vector2 localPos, Vector2 screenPos) {
		SnapViewInfo drv = DragView;
		if (drv == null) {
			return;
		}

		if (!_isDragging) {
			return;
		}

		if (!_isDragMoved) {
			if ((screenPos - _dragBeginScreen).magnitude < 10) {
				return;
			}
			_isDragMoved = true;
		}

		_localPos = localPos;
		_screenPos = screenPos;

		float factor = drv.snapZoom / 100.0f;
		if (_dragTarget == DragTarget.Point) {
			_dragFinal = localPos;
			Vector2 diff = (_dragFinal - _dragBegin);

			// The marker moves by the pointer delta from where it started and is written straight
			// back into the session schema.
			Vector2 newPos = drv.dragPointOldPos + diff;
			if (_analMode == AnalyzeMode.Config) {
				Session.analyzeConfig.points[drv.dragPointIndex] = newPos;
			} else if (_analMode == AnalyzeMode.Pointing) {
			    Session.analyzePointing.points[drv.dragPointIndex] = newPos;
			}
			drv.dragObject.anchoredPosition = newPos;
		} else if (_dragTarget == DragTarget.Span) {
			_dragFinal = screenPos;
			Vector2 diff = (_dragFinal - _dragBegin);

			// The delta is divided by the zoom because the span is multiplied by it when applied,
			// which keeps content under the pointer. For example, zoom 200 and a 100-unit drag add
			// 50. The span is then clamped to ±360 by ±640.
			drv.snapSpan = drv.dragSpanOldPos + diff / factor;

			Vector2 pan = new Vector2(720, 1280) * 0.5f;
			if (drv.snapSpan.x < -pan.x) {
				drv.snapSpan.x = -pan.x;
			}
			if (drv.snapSpan.x > pan.x) {
				drv.snapSpan.x = pan.x;
			}
			if (drv.snapSpan.y < -pan.y) {
				drv.snapSpan.y = -pan.y;
			}
			if (drv.snapSpan.y > pan.y) {
				drv.snapSpan.y = pan.y;
			}

			RawImage cirptr = (_analMode == AnalyzeMode.Config) ? analConfigImage : analPointImage;
			RectTransform cict = (_analMode == AnalyzeMode.Config) ? analConfigScaleDummy : analPointScaleDummy;
			RectTransform irt = cirptr.GetComponent<RectTransform>();
			irt.anchoredPosition = drv.snapSpan * factor;
			cict.anchoredPosition = drv.snapSpan * factor;
		}
	}

	/// <summary>
	/// Turns mouse state into touch events: 1 is press, 2 is held, 3 is release, and 0 (no button)
	/// ends any drag.
	/// </summary>
	private void UpdateAnalMouse() {
		int evtType = 0;
		if (Input.GetMouseButtonDown(button: 0)) {
			evtType = 1;
		} else if (Input.GetMouseButtonUp(button: 0)) {
			evtType = 3;
		} else if (Input.GetMouseButton(0)) {
			evtType = 2;
		}

		if (evtType == 0) {
			OnTouchEnd(_localPos, _screenPos);
			return;
		}

		Vector3 screenPos = Input.mousePosition;
		Vector2 localPos1, localPos2;
		RectTransform tarRt = (_analMode == AnalyzeMode.Config) ? analConfigRoot : analPointRoot;
		// localPos2 is relative to the unscaled root and is passed as the screenPos argument;
		// localPos1 is relative to the zoomed scale dummy, matching marker positions.
		RectTransformUtility.ScreenPointToLocalPointInRectangle(tarRt, screenPos, null, out localPos2);
		RectTransform scaleRt = (_analMode == AnalyzeMode.Config) ? analConfigScaleDummy : analPointScaleDummy;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(scaleRt, screenPos, null, out localPos1);

		switch (evtType) {
			case 1: {
				// A press starts a gesture only inside the view rectangle.
				if (RectTransformUtility.RectangleContainsScreenPoint(tarRt, screenPos, null)) {
					OnTouchBegin(localPos1, localPos2);
				}
				break;
			}
			case 3: {
				OnTouchEnd(localPos1, localPos2);
				break;
			}
			case 2: {
				OnTouchMove(localPos1, localPos2);
				break;
			}
		}
	}

	/// <summary>
	/// True while a finished record-mode run on Balance, COG or Distribution still has the encoder
	/// thread writing frames.
	/// </summary>
	private bool IsReplayBuilding() {
		if (_playMode != 1 || _hasCamReplay) {
			return false;
		}
		bool isRecordFrag = false;
		switch (currFrag) {
			case Frag.Balance:
			case Frag.Cog:
			case Frag.Distr: {
				isRecordFrag = true;
				break;
			}
		}
		return isRecordFrag && !_isPlayPending && !_isPlaying && threadIsProcessing;
	}

	/// <summary>
	/// True once a replay exists and the encoder thread has finished, on the same three tabs.
	/// </summary>
	private bool IsReplayActive() {
		if (!_hasCamReplay) {
			return false;
		}
		bool isRecordFrag = false;
		switch (currFrag) {
			case Frag.Balance:
			case Frag.Cog:
			case Frag.Distr: {
				isRecordFrag = true;
				break;
			}
		}
		return isRecordFrag && !_isPlayPending && !_isPlaying && !threadIsProcessing;
	}

	/// <summary>
	/// Per-frame driver. It reads the sensors, starts the run when the countdown ends, redraws the
	/// graphs (skipped while the replay build step is 1), updates labels, enforces the 15 s record
	/// limit, captures frames, advances the replay build and shows the replay frame.
	/// </summary>
	void Update() {
		UpdateSensorStatus();
		UpdateSensorValues();
		toolLabelBattery.text = Session.battery.ToString();
		toolImageBattery.fillAmount = toolImageBatteryFillStart + (toolImageBatteryFillEnd - toolImageBatteryFillStart) * (Session.battery / 100.0f);

		if (_isPlayPending && Time.time - _playClickTime >= playForeTime) {
			_StartPlay();
		}

		if (_camReplayBuildStep != 1) {
			UpdateGlobal();
		}

		if (_isPlayPending) {
			// Whole seconds left, rounded up: countdown 3 with 1.2 s elapsed shows ":02".
			int label = Mathf.CeilToInt(playForeTime - (Time.time - _playClickTime));
			labelPlayForeTime.text = string.Format(":{0:00}", label);
		} else {
			if (_isPlaying) {
				labelPlayForeTime.text = ":00";
			} else {
				int label = Mathf.CeilToInt(playForeTime);
				labelPlayForeTime.text = string.Format(":{0:00}", label);
			}
		}

		if (_isPlaying) {
			_playEndTime = Time.time;
		}


		if (labelPlayKeepTime != null) {
			// Treats each sample as one fixed timestep; cursor 150 at 0.02 s shows "03:00",
			// meaning seconds and hundredths.
			int currentTime = Mathf.FloorToInt(_cursorIndex * Time.fixedDeltaTime * 100);
			labelPlayKeepTime.text = string.Format("{0:00}:{1:00}", currentTime / 100, currentTime % 100);
		}

		for (int i = 0; i < labelSliderTimes.Length; i++) {
			// For 4 labels and 15 s recorded the ticks read 0.0, 5.0, 10.0 and 15.0.
			float time = ((_playEndTime - _playStartTime) * i) / (labelSliderTimes.Length - 1);
			labelSliderTimes[i].text = string.Format("{0:0.0}s", time);
		}

		if (currFrag == Frag.Analyze) {
			UpdateAnalMouse();
		}

		if (_camReplayBuildStep != 1) {
			UpdateFragUser();
			UpdateFragBalance();
			UpdateFragCog();
			UpdateFragDistr();
			UpdateFragCamera();
			UpdateFragSetting();
			UpdateFragAnalyze();
		}

		if (currFrag != Frag.Analyze && _isPlaying && _playMode == 1) {
			// Record mode outside Analyze stops at 15 s; the end time is clamped first so the
			// duration is exactly 15, and -1 gets past IsBlockUi.
			float maxTime = 15f;
			if (_playEndTime - _playStartTime >= maxTime) {
				_playEndTime = _playStartTime + maxTime;
				OnEvent_PlayClick(-1);
			}
		}

		if (currFrag != Frag.Analyze && _isPlaying && _playMode == 1) {
			// Frames are taken at 15 per second of run time; at 2.5 s the index is 37, written as
			// frame0037.bmp. A new frame is queued only when the index rises.
			int nowFrame = (int)((_playEndTime - _playStartTime) * 15.0f);
			if (nowFrame > _camRecordFrame) {
				_camRecordFrame = nowFrame;
				string path = string.Format("{0}/frame{1:0000}.bmp", Session.GetCameraRecordDir(), _camRecordFrame);
				CaptureAsFile(path);
			}
		} else {
			// When not recording, the encoder thread may drain the queue and then exit.
			terminateThreadWhenDone = true;
		}

		// Build state: 0 idle, then 1 while frames are written (the UI is blocked), then 2 once
		// writing ends, when the replay becomes available and is exported automatically.
		if (_camReplayBuildStep == 0 && IsReplayBuilding()) {
			_camReplayBuildStep = 1;
			toast.Show("Building replay...");
		}

		if (_camReplayBuildStep == 1 && !IsReplayBuilding()) {
			this._hasCamReplay = true;
			this.toast.Show("Replay build complete");
			this.OnEvent_ReplaySaveClick();
			_camReplayBuildStep = 2;
		}

		if (IsReplayActive()) {
			camReplayImage.gameObject.SetActive(true);
			// Cursor time is the duration scaled by cursor over buffer size, and the replay frame
			// is that time at 15 fps.
			float nowTime = ((_playEndTime - _playStartTime) * GetCursorIndex()) / Mathf.Max(1, _recordBuffer.Size());
			int nowFrame = Mathf.Max(0, (int)(nowTime * 15.0f));
			if (nowFrame != _camReplayFrame) {
				_camReplayFrame = nowFrame;

				// Looks for a file at the wanted frame, then at ±1 and outward up to ±5 (never
				// below frame 0). It stops early if a candidate is already loaded, so a missing
				// frame shows its nearest neighbour.
				int mx = Mathf.Min(nowFrame, 5);
				bool jump = false;
				for (int i = 0; !jump && i <= mx; i++) {
					for (int j = 0; j < 2; j++) {
						int df = _camReplayFrame + (j == 0 ? i : -i);
						if (df == this._camReplayFrameReal) {
							jump = true;
							break;
						}
						string path = string.Format("{0}/frame{1:0000}.bmp", Session.GetCameraRecordDir(), df);
						if (File.Exists(path)) {
							if (_camReplayTexture == null) {
								_camReplayTexture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
								camReplayImage.texture = _camReplayTexture;
							}

							byte[] srcArr = File.ReadAllBytes(path);
							int w, h;
							BitmapEncoder.GetBitmapInfo(srcArr, out w, out h);
							// The texture is reused and resized only when the bitmap size changes.
							if (_camReplayTexture.width != w || _camReplayTexture.height != h) {
								_camReplayTexture.Resize(w, h, TextureFormat.ARGB32, false);
							}
							Color32[] pixels = BitmapEncoder.GetBitmapPixels32bpp(srcArr, w, h);
							_camReplayTexture.SetPixels32(pixels);
							_camReplayTexture.Apply(false);
							_camReplayFrameReal = df;

							jump = true;
							break;
						} else if (i == 0) {
							break;
						}
					}
				}
			}
		} else {
			// Leaving replay releases the texture and resets both frame indexes.
			camReplayImage.gameObject.SetActive(false);
			_camReplayFrame = -1;
			_camReplayFrameReal = -1;
			if (_camReplayTexture != null) {
				camReplayImage.texture = null;
				Destroy(_camReplayTexture);
				_camReplayTexture = null;
			}
		}
	}

	/// <summary>
	/// Resets all per-run state. It clears the frames and replay of the previous run, stops any old
	/// encoder thread, starts a new one in record mode, snapshots the start values, and empties the
	/// buffer and every incremental counter.
	/// </summary>
	private void _StartPlay() {
		_isPlayPending = false;
		_isPlaying = true;
		_playStartTime = Time.time;
		_playEndTime = Time.time;

		this._hasCamReplay = false;
		this._camRecordFrame = -1;
		this._camReplayFrame = -1;
		this._camReplayFrameReal = -1;
		this._camReplayBuildStep = 0;
		if (_camReplayTexture != null) {
			camReplayImage.texture = null;
			Destroy(_camReplayTexture);
			_camReplayTexture = null;
		}
		Session.ClearCameraRecordDir();

		// kill worker thread if running
		if (encoderThread != null) {
			// Clearing threadIsProcessing ends the old thread's loop, and Join waits for it before
			// the queue is cleared.
			if (threadIsProcessing || encoderThread.IsAlive) {
				threadIsProcessing = false;
				encoderThread.Join();
			}
		}
		frameQueue.Clear();

		if (_playMode == 1) {
			threadIsProcessing = true;
			terminateThreadWhenDone = false;
			encoderThread = new Thread(EncodeAndSave);
			encoderThread.Start();
		}

		_cogHasZeroVectors = false;

		// Snapshot for the balance offset in UpdateFragBalance.
		Array.Copy(_nowSensValues, _playStartValues, Mathf.Min(_nowSensValues.Length, _playStartValues.Length));
		_recordBuffer.Clear();

		_isAnalyzeDone = false;

		Session.analyzePointing.Init();
		// Dropping the pointing photo makes UpdateFragAnalyze capture a new one during the
		// eyes-open stand.
		if (analPointImage.texture != null) {
			Destroy(analPointImage.texture);
			analPointImage.texture = null;
		}

		for (int i = 0; i < _cogZeroVectors.Length; i++) {
			_cogZeroVectors[i] = Vector2.zero;
		}

		_disIsAvgValid = false;

		_balExceedCount = 0;
		_balExceedCrawl = 0;

		Array.Clear(_cogDeltaValue, 0, _cogDeltaValue.Length);
		_cogDeltaCrawl = 0;


		if (_isSettingSoundSystem) {
			PlaySound(audioPlay);
		}

		toast.Show("Start");
	}

	/// <summary>
	/// Encoder thread loop. Frames are only taken from the queue once the build step is 1 or
	/// termination is requested, so they stay queued in memory while recording and are written
	/// after the run. An empty queue plus a termination request ends the loop.
	/// </summary>
	private void EncodeAndSave() {
		print("SCREENRECORDER IO THREAD STARTED");

		while (threadIsProcessing) {
			CameraRecordFrame job = null;
			if (this._camReplayBuildStep == 1 || terminateThreadWhenDone) {
				lock (frameQueue) {
					if (frameQueue.Count > 0) {
						job = frameQueue.Dequeue();
					}
				}
			}

			if (job != null) {
				string dirPath = Path.GetDirectoryName(job.filePath);
				if (!Directory.Exists(dirPath)) {
					Directory.CreateDirectory(dirPath);
				}

				byte[] dstArr = BitmapEncoder.WriteBitmap(job.width, job.height, job.pixels);
				File.WriteAllBytes(job.filePath, dstArr);
			} else {
				if (terminateThreadWhenDone) {
					break;
				}
				Thread.Sleep(1);
			}
		}

		// Clearing threadIsProcessing here is what makes IsReplayBuilding false and lets Update
		// finish the replay build.
		terminateThreadWhenDone = false;
		threadIsProcessing = false;
		print("SCREENRECORDER IO THREAD FINISHED");
	}

	/// <summary>
	/// Reads the webcam pixels and applies the mirror and flip. The callback receives (0, 0, null)
	/// when no camera texture exists.
	/// </summary>
	private void _CaptureCamera(Action<int, int, Color32[]> callback) {
		if (!camController) {
			callback.Invoke(0, 0, null);
			return;
		}
		if (!camController.WebCamTexture) {
			callback.Invoke(0, 0, null);
			return;
		}

		WebCamTexture wct = camController.WebCamTexture;
		Color32[] color = wct.GetPixels32();

		bool mirr;
		bool rota;
		// The flip option inverts the mirror setting and adds a row flip; together they turn the
		// image upside down.
		if (!_isCameraVFlip) {
			mirr = camController.IsMirrored;
			rota = false;
		} else {
			mirr = !camController.IsMirrored;
			rota = true;
		}

		if (mirr) {
			int w = wct.width;
			int h = wct.height;
			// l is the row stride; each row is reversed in place by swapping the ends inward.
			int l = color.Length / h;
			int half = w / 2;
			for (int i = 0; i < h; i++) {
				int o = l * i;
				int oo = o + w - 1;
				for (int j = 0; j < half; j++) {
					Color32 tmp = color[o + j];
					color[o + j] = color[oo - j];
					color[oo - j] = tmp;
				}
			}
		}
		if (rota) {
			int w = wct.width;
			int h = wct.height;
			int l = color.Length / h;
			int half = h / 2;
			// Swaps whole rows top to bottom through a one-row buffer.
			Color32[] slice = new Color32[l];
			for (int i = 0; i < half; i++) {
				int p1 = l * i;
				int p2 = l * (h - 1 - i);
				System.Array.Copy(color, p1, slice, 0, l);
				System.Array.Copy(color, p2, color, p1, l);
				System.Array.Copy(slice, 0, color, p2, l);
			}
		}

		callback.Invoke(wct.width, wct.height, color);
	}

	/// <summary>
	/// Puts a camera snapshot behind the pointing markers, sized 960x720 or 1280x720 by aspect
	/// ratio, and frees the previous texture.
	/// </summary>
	public void Capture() {
		Util.LogMethod(1);

		_CaptureCamera((w, h, pixels) => {
			if (pixels == null) {
				return;
			}

			Texture2D tex = new Texture2D(w, h);
			tex.SetPixels32(pixels);
			tex.Apply();
			if (analPointImage.texture != null) {
				Destroy(analPointImage.texture);
				analPointImage.texture = null;
			}
			analPointImage.texture = tex;
			if (Session.systemConfig.isCameraAspectRatio4Over3) {
				analPointImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 960);
				analPointImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 720);
			} else {
				analPointImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 1280);
				analPointImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 720);
			}
			toast.Show("Captured.");
		});
	}

	/// <summary>
	/// Queues the frame for the encoder thread under the same lock the thread uses to dequeue.
	/// </summary>
	public void CaptureAsFile(string filePath) {
		_CaptureCamera((w, h, pixels) => {
			if (pixels == null) {
				return;
			}

			CameraRecordFrame cr = new CameraRecordFrame();
			cr.filePath = filePath;
			cr.width = w;
			cr.height = h;
			cr.pixels = pixels;

			lock (frameQueue) {
				frameQueue.Enqueue(cr);
			}
		});
	}
	#endregion Sensor Value Update

	#region Analysis
	/// <summary>
	/// Sums how far the COG point travels over the inclusive index range, for each series. Series 0
	/// pairs the front and rear sensors of both feet; series 1 and 2 use one foot's four sensors.
	/// With positions (0,0), (3,4), (3,0) the total is 5 + 4 = 9.
	/// </summary>
	private float[] GetAnalyzeCogMovements(int fromIndex, int toIndex) {
		bool isVisible = false;
		bool isInside = true;
		Vector3 zv = Vector3.zero;
		Vector2[] prevPos = new Vector2[] { zv, zv, zv };

		float[] movements = new float[3];

		for (int i = fromIndex; i <= toIndex; i++) {
			ushort[] nowData = GetRecordValues(i);
			for (int k = 0; k < 3; k++) {
				float lt, rt, lc, rc;
				if (k == 0) {
					lt = (nowData[0] + nowData[1]) * 0.1f;
					rt = (nowData[4] + nowData[5]) * 0.1f;
					lc = (nowData[2] + nowData[3]) * 0.1f;
					rc = (nowData[6] + nowData[7]) * 0.1f;
				} else if (k == 1) {
					lt = nowData[0] * 0.1f;
					rt = nowData[1] * 0.1f;
					lc = nowData[2] * 0.1f;
					rc = nowData[3] * 0.1f;
				} else {
					lt = nowData[4] * 0.1f;
					rt = nowData[5] * 0.1f;
					lc = nowData[6] * 0.1f;
					rc = nowData[7] * 0.1f;
				}

				Vector2 nowPos;

				// Ratio 1 and no zero offset; the zone arguments do not affect the position.
				CalcCogPointInfo(_cogTrackRootSizes[k].x * 0.5f, 1, -0.1f, 0.1f, -0.1f, 0.1f, lt, rt, lc, rc, zv, out isVisible, out isInside, out nowPos);

				// The first sample only sets the previous position, so there is no jump from the
				// origin.
				if (i == fromIndex) {
					prevPos[k] = nowPos;
				}
				movements[k] += (nowPos - prevPos[k]).magnitude;
				prevPos[k] = nowPos;
			}
		}

		return movements;
	}

	/// <summary>
	/// Same per-series positions, averaged over the inclusive range; an empty range returns zeros.
	/// </summary>
	private Vector2[] GetAnalyzeCogMeanVector(int fromIndex, int toIndex) {
		bool isVisible = false;
		bool isInside = true;
		Vector3 zv = Vector3.zero;
		Vector2[] prevPos = new Vector2[] { zv, zv, zv };

		Vector2[] means = new Vector2[] { zv, zv, zv };
		for (int i = fromIndex; i <= toIndex; i++) {
			ushort[] nowData = GetRecordValues(i);
			for (int k = 0; k < 3; k++) {
				float lt, rt, lc, rc;
				if (k == 0) {
					lt = (nowData[0] + nowData[1]) * 0.1f;
					rt = (nowData[4] + nowData[5]) * 0.1f;
					lc = (nowData[2] + nowData[3]) * 0.1f;
					rc = (nowData[6] + nowData[7]) * 0.1f;
				} else if (k == 1) {
					lt = nowData[0] * 0.1f;
					rt = nowData[1] * 0.1f;
					lc = nowData[2] * 0.1f;
					rc = nowData[3] * 0.1f;
				} else {
					lt = nowData[4] * 0.1f;
					rt = nowData[5] * 0.1f;
					lc = nowData[6] * 0.1f;
					rc = nowData[7] * 0.1f;
				}

				Vector2 nowPos;

				CalcCogPointInfo(_cogTrackRootSizes[k].x * 0.5f, 1, -0.1f, 0.1f, -0.1f, 0.1f, lt, rt, lc, rc, zv, out isVisible, out isInside, out nowPos);

				means[k] += nowPos;
			}
		}

		int cnt = toIndex - fromIndex + 1;
		if (cnt > 0) {
			float invFactor = 1.0f / cnt;
			for (int k = 0; k < 3; k++) {
				means[k] *= invFactor;
			}
		}

		return means;
	}

	/// <summary>
	/// Averages each part's percent share of total weight over the inclusive range, then grades it
	/// against fixed targets. Right targets are 50 for the side, 15 for Rt_1st, 10 for Rt_5th and
	/// 25 for the heel, while the left uses 10 for Lt_1st and 15 for Lt_5th.
	/// </summary>
	private void GetAnalyzeDistData(int fromIndex, int toIndex) {
		for (int i = 0; i < 8; i++) {
			AnalyzeDistPartData pd = _analDistData.partDatas[i];
			pd.part = (AnalyzeDistPart)i;
			pd.outValue = 0;
		}

		float[] tarLt = new float[]{ 50, 10, 15, 25, };
		float[] tarRt = new float[]{ 50, 15, 10, 25, };
		for (int i = fromIndex; i <= toIndex; i++) {
			ushort[] nowData = GetRecordValues(i);

			float total = GetWeight(nowData);
			float wLt = GetWeightLt(nowData);
			float wRt = GetWeightRt(nowData);

			for (int k = 0; k < 2; k++) {
				int org = (k == 0) ? 0 : 4;
				for (int j = 0; j < 4; j++) {
					float w;
					int m;
					if (j < 2) {
						w = nowData[org + j] * 0.1f;
						if (k == 0) {
							m = (j == 0) ? 2 : 1;
						} else {
							m = (j == 0) ? 1 : 2;
						}
					} else if (j == 2) {
						w = (nowData[org + 2] + nowData[org + 3]) * 0.1f;
						m = 3;
					} else {
						w = (k == 0) ? (wLt) : (wRt);
						m = 0;
					}

					// A sample with no load adds 0 to every part.
					float fm = (total == 0) ? 0 : (w / total);
					m = (k * 4) + m;
					AnalyzeDistPartData pd = _analDistData.partDatas[m];
					pd.outValue += fm * 100.0f;
				}
			}
		}

		int cnt = toIndex - fromIndex + 1;
		for (int i = 0; i < 8; i++) {
			int si = i / 4;
			int pi = i % 4;
			float[] target = (si == 0) ? tarLt : tarRt;
			AnalyzeDistPartData pd = _analDistData.partDatas[i];
			if (cnt > 0) {
				pd.outValue /= cnt;
			}
			pd.refValue = target[pi];
			pd.delValue = pd.outValue - pd.refValue;
			// At or below target is grade 1; above it, each full 5 points adds a grade. For
			// example, 22 against 15 gives 7, so grade 2. Grades above 4 are kept, and only the
			// colour lookup clamps them.
			if (pd.delValue <= 0) {
				pd.grade = 1;
			} else {
				pd.grade = 1 + Mathf.FloorToInt(pd.delValue / 5);
			}
		}
	}

	/// <summary>
	/// Steps through the timed measurement while recording in Measure mode. It shows the step name
	/// and time left, captures the pointing photo, and stops the run and switches to pointing once
	/// the full length has been recorded.
	/// </summary>
	private void UpdateFragAnalyze() {
		if (currFrag != Frag.Analyze) {
			return;
		}

		if (!_isPlaying) {
			return;
		}

		if (this._analMode != AnalyzeMode.Measure) {
			return;
		}

		float now = Time.time - this._playStartTime;
		AnalyzeStep step = AnalyzeStep.None;
		float tot = 0;

		// Each step's seconds are subtracted in turn. With Ready1 5, Stand1 10 and 12 s elapsed,
		// 12 - 5 = 7 is under 10, so it is the eyes-open step with 3 s left and the slider at 0.3.
		if (step == AnalyzeStep.None) {
			tot = Session.systemConfig.test1Ready1Seconds;
			if (step == AnalyzeStep.None && now < tot) {
				step = AnalyzeStep.T1Ready1;
				analStepNameLabel.text = "Ready (Stand)";
			} else {
				now -= tot;
			}
		}
		if (step == AnalyzeStep.None) {
			tot = Session.systemConfig.test1Stand1Seconds;
			if (now < tot) {
				step = AnalyzeStep.T1StandEyesOpen;
				analStepNameLabel.text = "Stand (eyes open)";
				if (analPointImage.texture == null) {
					Capture();
				}
			} else {
				now -= tot;
			}
		}
		if (step == AnalyzeStep.None) {
			tot = Session.systemConfig.test1Stand2Seconds;
			if (now < tot) {
				step = AnalyzeStep.T1StandEyesClosed;
				analStepNameLabel.text = "Stand (eyes closed)";
			} else {
				now -= tot;
			}
		}

		if (step == AnalyzeStep.None) {
			step = AnalyzeStep.Done;
			analStepNameLabel.text = "Completed";
			analStepTimeLabel.text = string.Format("{0:0.0}", 0f);
			analStepTimeSlider.value = 0;
		} else {
			float tottime = tot - now;
			analStepTimeLabel.text = string.Format("{0:0.0}", tottime);
			analStepTimeSlider.value = tottime / tot;

			if (_analPrevStep != step) {
				_analPrevStep = step;
				// A sound marks each change to a later step, but not the first ready step.
				if (step > AnalyzeStep.T1Ready1) {
					PlaySound(audioStep);
				}
			}
		}

		float dur = _playEndTime - _playStartTime;
		int totalSec = Session.systemConfig.test1TotalSeconds;

		if (_isPlaying && dur >= totalSec) {
			OnEvent_PlayClick(-1);
			OnEvent_AnalPointingClick();
		}
	}
	#endregion Analysis

	#region Fragment-specific Updater
	/// <summary>
	/// Redraws the raw weight graph from up to 99 samples ending at the cursor, with the newest at
	/// the right edge, and hides unused pool lines. Layout sizes are re-read each frame.
	/// </summary>
	private void UpdateGlobal() {
		for (int i = 0; i < 3; i++) {
			_rawPointLineSizes[i] = new Vector2(rawLinePrefabs[i].rect.width, rawLinePrefabs[i].rect.height);

			RectTransform rt = rawLineRoots[i].GetComponent<RectTransform>();
			_rawPointFrameSizes[i] = new Vector2(rt.rect.width, rt.rect.height);
		}

		int bufSize = _recordBuffer.Size();
		int finalIndex = Mathf.Min(bufSize - 1, GetCursorIndex());
		int copyMaxPointSize = 99;
		int copyRealSize = Mathf.Min(finalIndex + 1, copyMaxPointSize);

		_rawPointPool.Clear();

		for (int i = 0; i < copyRealSize; i++) {
			RawPointData data = _rawPointPool.Add() as RawPointData;
			// x slots run from 100 - count to 99 of 99, so 99 samples fill slots 1..99 and fewer
			// samples stay right-aligned.
			int rawTargetIndex = RAW_POINT_POOL_SIZE - copyRealSize + i;
			int fromBackOffset = copyRealSize - 1 - i;

			ushort[] nowValues = GetRecordValues(finalIndex - fromBackOffset);

			for (int j = 0; j < 3; j++) {
				float weight = j == 0 ? GetWeightLt(nowValues) : ((j == 1) ? GetWeightRt(nowValues) : GetWeight(nowValues));
				data.weights[j] = weight;

				float mx = _rawPointFrameSizes[j].x * 0.5f;
				float my = _rawPointFrameSizes[j].y * 0.5f;
				data.points[j].x = -mx + (mx * 2.0f) * (rawTargetIndex / 99.0f);
				// Weight is clamped to 100 before mapping to the frame height.
				data.points[j].y = -my + (my * 2.0f) * (Mathf.Min(100, weight) / 100.0f);
			}

			// The first point has no predecessor, so its lines stay hidden; each later line joins
			// the entry added just before it.
			if (i == 0) {
				for (int j = 0; j < 3; j++) {
					data.lines[j].gameObject.SetActive(false);
				}
			} else {
				int itm = (_rawPointPool.Back + i - 1) % RAW_POINT_POOL_SIZE;
				RawPointData prev = (_rawPointPool.Pool[itm] as RawPointData);

				for (int j = 0; j < 3; j++) {
					data.lines[j].gameObject.SetActive(true);
					data.lines[j].anchoredPosition = (prev.points[j] + data.points[j]) * 0.5f;
					Vector2 diff = prev.points[j] - data.points[j];
					Vector2 rawLineSize = _rawPointLineSizes[j];
					// The length is stretched by the line thickness so the joints between segments
					// overlap.
					data.lines[j].SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, diff.magnitude + rawLineSize.x);
					data.lines[j].localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(diff.x, diff.y) * -Mathf.Rad2Deg);
				}
			}
		}

		for (int i = copyRealSize; i < RAW_POINT_POOL_SIZE; i++) {
			int itm = (_rawPointPool.Back + i) % RAW_POINT_POOL_SIZE;
			RawPointData unused = (_rawPointPool.Pool[itm] as RawPointData);
			for (int j = 0; j < 3; j++) {
				unused.lines[j].gameObject.SetActive(false);
			}
		}
	}

	private void UpdateFragUser() {

	}

	/// <summary>
	/// Draws the balance bars and tilt hand at the cursor, raises tilt warnings, and counts every
	/// recorded sample whose tilt passes the threshold.
	/// </summary>
	private void UpdateFragBalance() {
		ushort[] nowValues = GetCursorValues();

		// 미세하게 다르기 때문에 시작때 값을 맞춰준다.
		float sttLt = GetWeightLt(_playStartValues);
		float sttRt = GetWeightRt(_playStartValues);

		// Splitting the starting imbalance equally makes both sides read the same at the start: Lt
		// 40 and Rt 44 give acc 2, so each side reads 42.
		float acc = (sttRt - sttLt) * 0.5f;

		float weightLt = GetWeightLt(nowValues) + acc;
		float weightRt = GetWeightRt(nowValues) - acc;
		float weightDel = weightRt - weightLt;
		float total = weightLt + weightRt;
		// Tilt is (right - left) / total, in -1..1; the hand turns by -90 degrees times that.
		float rota = (total == 0) ? 0 : (weightDel / total);

		float max = 100;

		for (int i = 0; i < 2; i++) {
			for (int j = 0; j < 5; j++) {
				Image bar = (i == 0) ? balanceLtBars[j] : balanceRtBars[j];
				RectTransform rt = bar.GetComponent<RectTransform>();
				float weight;
				if (i == 0) {
					weight = (j < 4) ? (nowValues[j] * 0.1f) : weightLt;
				} else {
					weight = (j < 4) ? (nowValues[4 + j] * 0.1f) : weightRt;
				}
				rt.anchorMax = new Vector2(rt.anchorMax.x, weight / max);
			}
		}

		int thr = _balanceThreshold;
		// The threshold is a percent, so 10 means a tilt of 0.1.
		float threshold = thr * 0.01f;
		if (thr != 0 && Mathf.Abs(rota) >= threshold) {
			if (rota < 0) {
				balanceWarningBgs[0].SetActive(true);
				balanceWarningBgs[1].SetActive(false);
			} else {
				balanceWarningBgs[1].SetActive(true);
				balanceWarningBgs[0].SetActive(false);
			}
			// The warning sound is throttled to once per second, with the timer shared with the
			// COG warning.
			if (_isSettingSoundBalance && currFrag != Frag.Analyze && _isPlaying && Interop.Instance.GetDeviceStatus() == Interop.DeviceStatus.Running && Time.time - _audioWarningTime >= 1.0f) {
				_audioWarningTime = Time.time;
				PlaySound(audioWarning);
			}
		} else {
			balanceWarningBgs[0].SetActive(false);
			balanceWarningBgs[1].SetActive(false);
		}

		RectTransform handRt = balanceHand.GetComponent<RectTransform>();
		handRt.localRotation = Quaternion.Euler(0, 0, -rota * 90);
		balanceHandValue.text = string.Format("{0}", thr);
		balanceSideTotals[0].text = string.Format("{0}", Mathf.FloorToInt(weightLt));
		balanceSideTotals[1].text = string.Format("{0}", Mathf.FloorToInt(weightRt));
		balanceGraphTopValues[0].text = string.Format("{0:0.0}", weightLt);
		balanceGraphTopValues[1].text = string.Format("{0:0.0}", weightRt);
		balanceGraphTopValues[2].text = string.Format("{0:0.0}", -weightDel);

		// exceed checker!!
		int finalIndex = GetFinalIndex() + 1;
		// Only samples added since the last frame are checked, using the current threshold and
		// offset; counts from earlier frames are kept even if the threshold changes.
		while (_balExceedCrawl < finalIndex) {
			nowValues = GetRecordValues(_balExceedCrawl);

			weightLt = GetWeightLt(nowValues) + acc;
			weightRt = GetWeightRt(nowValues) - acc;
			weightDel = weightRt - weightLt;
			total = weightLt + weightRt;
			rota = (total == 0) ? 0 : (weightDel / total);
			if (thr != 0 && Mathf.Abs(rota) >= threshold) {
				_balExceedCount++;
			}

			_balExceedCrawl++;
		}

		balanceControls[0].GetComponentInChildren<Text>().text = string.Format("{0} times/A.V", _balExceedCount);
	}

	/// <summary>
	/// Redraws the three COG traces from up to 199 samples ending at the cursor, sets the zone box
	/// and warning, and adds newly recorded samples to the path-length total.
	/// </summary>
	private void UpdateFragCog() {
		for (int i = 0; i < 3; i++) {
			_linePrefabSizeDeltas[i] = cogTrackLinePrefabs[i].sizeDelta;
			RectTransform rt = cogTrackRoots[i].GetComponent<RectTransform>();
			Rect r = rt.rect;
			_cogTrackRootSizes[i] = new Vector2(r.width, r.height);
		}

		// SET COLORS
		for (int i = 0; i < 3; i++) {
			int nm = (_cogMainGraph + i) % 3;
			cogTrackBgs[i * 3 + 0].color = _cogTrackBgRectColors[nm]; // 0, 3, 6
			cogTrackBgs[i * 3 + 1].color = _cogTrackBgCircle1Colors[nm]; // 1, 4, 7
			cogTrackBgs[i * 3 + 2].color = _cogTrackBgCircle2Colors[nm]; // 2, 5, 8
		}

		int bufSize = _recordBuffer.Size();
		int finalIndex = Mathf.Min(bufSize - 1, GetCursorIndex());
		int copyMaxPointSize = 199;
		int copyRealSize = Mathf.Min(finalIndex + 1, copyMaxPointSize);

		_cogTrackPointPool.Clear();

		bool isVisible = false;
		bool isInside = true;
		bool isBgHide = true;
		for (int i = 0; i < copyRealSize; i++) {
			CogTrackPointData data = _cogTrackPointPool.Add() as CogTrackPointData;

			int fromBackOffset = copyRealSize - 1 - i;
			ushort[] nowValues = GetRecordValues(finalIndex - fromBackOffset);

			// The first drawn point of a run becomes the baseline for each series, except on
			// Analyze, where the baseline stays zero.
			bool isReset = _isPlaying && !_cogHasZeroVectors && i == 0;

			for (int j = 0; j < 3; j++) {
				int nm = (_cogMainGraph + j) % 3;

				float lt, rt, lc, rc;
				if (nm == 0) {
					lt = (nowValues[0] + nowValues[1]) * 0.1f;
					rt = (nowValues[4] + nowValues[5]) * 0.1f;
					lc = (nowValues[2] + nowValues[3]) * 0.1f;
					rc = (nowValues[6] + nowValues[7]) * 0.1f;
				} else if (nm == 1) {
					lt = nowValues[0] * 0.1f;
					rt = nowValues[1] * 0.1f;
					lc = nowValues[2] * 0.1f;
					rc = nowValues[3] * 0.1f;
				} else {
					lt = nowValues[4] * 0.1f;
					rt = nowValues[5] * 0.1f;
					lc = nowValues[6] * 0.1f;
					rc = nowValues[7] * 0.1f;
				}

				Vector2 zero = (_isPlayPending || isReset) ? Vector2.zero : _cogZeroVectors[j];

				Vector2 disp;
				CalcCogPointInfo(_cogTrackRootSizes[j].x * 0.5f, Session.cogConfigBundle.ratioByWeight, Session.cogConfigBundle.zoneX1 * 0.01f, Session.cogConfigBundle.zoneX2 * 0.01f, Session.cogConfigBundle.zoneY1 * 0.01f, Session.cogConfigBundle.zoneY2 * 0.01f, lt, rt, lc, rc, zero, out isVisible, out isInside, out disp);

				if (isReset) {
					if (currFrag == Frag.Analyze) {
						_cogZeroVectors[j] = Vector3.zero;
					} else {
						_cogZeroVectors[j] = disp;

						disp = Vector2.zero;

						isVisible = isInside = true;
					}
				}

				data.posArray[j] = disp;

				// The outside warning follows series 0 (both feet) at the newest point.
				if (nm == 0) {
					isBgHide = isInside;
				}
			}

			if (isReset) {
				_cogHasZeroVectors = true;
			}

			if (i == 0) {
				for (int j = 0; j < 3; j++) {
					data.rtmArray[j].gameObject.SetActive(false);
				}
			} else {
				int itm = (_cogTrackPointPool.Back + i - 1) % COG_TRACK_POINT_POOL_SIZE;
				CogTrackPointData prev = (_cogTrackPointPool.Pool[itm] as CogTrackPointData);

				for (int j = 0; j < 3; j++) {
					data.rtmArray[j].gameObject.SetActive(true);
					data.rtmArray[j].anchoredPosition = (prev.posArray[j] + data.posArray[j]) * 0.5f;
					Vector2 diff = prev.posArray[j] - data.posArray[j];
					Vector2 rawLineSize = _linePrefabSizeDeltas[j];
					data.rtmArray[j].SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, diff.magnitude + rawLineSize.x);
					data.rtmArray[j].localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(diff.x, diff.y) * -Mathf.Rad2Deg);
				}
			}
		}

		for (int i = copyRealSize; i < COG_TRACK_POINT_POOL_SIZE; i++) {
			int itm = (_cogTrackPointPool.Back + i) % COG_TRACK_POINT_POOL_SIZE;
			CogTrackPointData unused = (_cogTrackPointPool.Pool[itm] as CogTrackPointData);
			for (int j = 0; j < 3; j++) {
				unused.rtmArray[j].gameObject.SetActive(false);
			}
		}

		// update threshold

		if (_cogMainGraph != 0) {
			cogTrackThreshold.gameObject.SetActive(false);
		} else {
			cogTrackThreshold.gameObject.SetActive(true);
			RectTransform rt = cogTrackThreshold.GetComponent<RectTransform>();
			float r = _cogTrackRootSizes[0].x * 0.5f;
			float minX = Session.cogConfigBundle.zoneX1 * 0.01f * r;
			float maxX = Session.cogConfigBundle.zoneX2 * 0.01f * r;
			float minY = Session.cogConfigBundle.zoneY1 * 0.01f * r;
			float maxY = Session.cogConfigBundle.zoneY2 * 0.01f * r;

			rt.anchoredPosition = new Vector2((minX + maxX) * 0.5f, (maxY + minY) * 0.5f);
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Abs(maxX - minX));
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Abs(maxY - minY));
		}

		if (copyRealSize > 0) {
			int toBackOffset = copyRealSize - 1;
			int itm = (_cogTrackPointPool.Back + toBackOffset) % COG_TRACK_POINT_POOL_SIZE;
			CogTrackPointData last = (_cogTrackPointPool.Pool[itm] as CogTrackPointData);
			for (int j = 0; j < 3; j++) {
				cogTrackPoints[j].gameObject.SetActive(true);
				RectTransform rt = cogTrackPoints[j].GetComponent<RectTransform>();
				rt.anchoredPosition = last.posArray[j];
			}

			Util.UiActivate(cogSwitchByOutside, !isBgHide);
			if (!isBgHide && _isSettingSoundCog && currFrag != Frag.Analyze && _isPlaying && Interop.Instance.GetDeviceStatus() == Interop.DeviceStatus.Running && Time.time - _audioWarningTime >= 1.0f) {
				_audioWarningTime = Time.time;
				PlaySound(audioWarning);
			}
		} else {
			for (int j = 0; j < 3; j++) {
				cogTrackPoints[j].gameObject.SetActive(true);
				RectTransform rt = cogTrackPoints[j].GetComponent<RectTransform>();
				rt.anchoredPosition = Vector2.zero;
			}

			Util.UiActivate(cogSwitchByOutside, false);
		}

		// for record
		int final = GetFinalIndex() + 1;
		// Starts one sample before the last checked index so the segment that joins the previous
		// batch is counted. For example, crawl 100 and final 130 measure indexes 99 to 129.
		if (final > _cogDeltaCrawl) {
			float[] lens = GetAnalyzeCogMovements(Mathf.Max(0, _cogDeltaCrawl - 1), final - 1);
			_cogDeltaCrawl = final;
			for (int i = 0; i < 3; i++) {
				_cogDeltaValue[i] += lens[i];
			}
		}

		cogControls[0].GetComponentInChildren<Text>().text = string.Format("{0:0.0}", _cogDeltaValue[0]);
	}

	/// <summary>
	/// Draws the live distribution bars at the cursor and fills each label with either the live
	/// value or the recorded average, as a weight or a percent.
	/// </summary>
	private void UpdateFragDistr() {
		this._DisTryCalcAvgValues();

		float avgTotal = 0;
		float avgLeft = 0;
		float avgRight = 0;
		if (this._disIsAvgValid) {
			float[] arr = _disAvgValues1;
			for (int i = 0; i < 8; i++) {
				avgTotal += arr[i];
			}
			avgTotal *= 0.1f;
			for (int i = 0; i < 4; i++) {
				avgLeft += arr[i];
			}
			avgLeft *= 0.1f;
			for (int i = 4; i < 8; i++) {
				avgRight += arr[i];
			}
			avgRight *= 0.1f;
		}

		ushort[] nowValues = GetCursorValues();
		float weightTotal = GetWeight(nowValues);
		float weightLeft = GetWeightLt(nowValues);
		float weightRight = GetWeightRt(nowValues);

		for (int i = 0; i < 2; i++) {
			Transform[] bars = (i == 0) ? distrLtValueBars : distrRtValueBars;
			int org = (i == 0) ? 0 : 4;
			for (int j = 0; j < 3; j++) {
				bars[j].gameObject.SetActive(_distrIsGraphOn);
				if (!_distrIsGraphOn) {
					continue;
				}
				float value;
				if (j < 2) {
					value = nowValues[org + j] * 0.1f;
				} else {
					value = (nowValues[org + 2] + nowValues[org + 3]) * 0.1f;
				}
				float percent = (weightTotal == 0) ? 0 : (value / weightTotal);
				Transform rt = bars[j];
				Vector3 pos = rt.localPosition;
				// Bars are unit-height and centred; scaling by p and shifting by -(1-p)/2 keeps
				// the bottom fixed. For p = 0.3 the bar spans -0.5 to -0.2.
				pos.y = -(1.0f - percent) * 0.5f;
				rt.localPosition = pos;
				Vector3 scale = rt.localScale;
				scale.y = percent;
				rt.localScale = scale;
			}
		}

		for (int j = 0; j < 2; j++) {
			Text[] texts = (j == 0) ? distrLabelLtValues : distrLabelRtValues;
			int org = (j == 0) ? 0 : 4;
			for (int k = 0; k < texts.Length; k++) {
				Text text = texts[k];
				if (text == null) {
					continue;
				}
				// With labels off, the average labels are left untouched; the live ones are hidden
				// below.
				if (!_distrIsLabelOn && k >= 4) {
					continue;
				}
				bool isAvg = (k >= 4);
				int pk = k % 4;
				if (pk <= 2) {
					text.gameObject.SetActive(_distrIsLabelOn);
					float weight;
					float total;
					if (isAvg && _disIsAvgValid) {
						float[] arr = _disAvgValues1;
						total = avgTotal;
						if (pk < 2) {
							weight = arr[org + pk] * 0.1f;
						} else {
							weight = (arr[org + 2] + arr[org + 3]) * 0.1f;
						}
					} else {
						if (pk < 2) {
							weight = nowValues[org + pk] * 0.1f;
						} else {
							weight = (nowValues[org + 2] + nowValues[org + 3]) * 0.1f;
						}
						total = weightTotal;
					}
					float percent = (total == 0) ? 0 : (weight / total);
					if (_distrIsValueMode) {
						text.text = string.Format("{0:0.0}", weight);
					} else {
						text.text = string.Format("{0}", Mathf.RoundToInt(percent * 100));
					}
				} else {
					float weight;
					float total;
					if (isAvg && _disIsAvgValid) {
						weight = (j == 0) ? avgLeft : avgRight;
						total = avgTotal;
					} else {
						weight = (j == 0) ? weightLeft : weightRight;
						total = weightTotal;
					}
					float percent = (total == 0) ? 0 : (weight / total);
					text.text = string.Format("{0}", Mathf.RoundToInt(percent * 100));
				}
			}
		}

		if (_distrIsValueMode) {
			distrLabelTotal.text = string.Format("Total\n{0:0.0}\n{1}", weightTotal, weightUnit);
		} else {
			distrLabelTotal.text = "Total\n100\n%";
		}
	}

	private void UpdateFragCamera() {

	}

	private void UpdateFragSetting() {

	}
	#endregion Fragment-specific Updater

	#region Common Event
	public void OnEvent_Back() {
		if (IsBlockUi()) {
			return;
		}
	}

	public void OnEvent_ConnDisconnClick() {
		if (IsBlockUi()) {
			return;
		}

		// Ignored while connecting; otherwise toggles the link and zeroes the battery until the
		// next reading.
		Interop.DeviceStatus status = Interop.Instance.GetDeviceStatus();
		if (status == Interop.DeviceStatus.Connecting) {
			return;
		}
		if (status == Interop.DeviceStatus.Disconnected) {
			Interop.Instance.CallConnect(string.Empty);
		} else {
			Interop.Instance.CallDisconnect();
		}
		Session.battery = 0;
	}

	/// <summary>
	/// Clicking the tab already shown returns to Summary.
	/// </summary>
	private void SwitchFrag(Frag tarFrag) {
		if (currFrag == tarFrag) {
			currFrag = Frag.Summary;
		} else {
			currFrag = tarFrag;
		}

		Refresh();
		this.CogInvalidateLines();
	}

	bool _isSavingReplay;

	/// <summary>
	/// The UI is locked only while replay frames are being written.
	/// </summary>
	private bool IsBlockUi() {
		if (_camReplayBuildStep == 1) {
			return true;
		}

		return false;
	}

	public void OnEvent_ToolUserClick() {
		if (IsBlockUi()) {
			return;
		}

		// Tabs cannot be switched away from Analyze during a countdown or measurement; the same
		// guard appears in the other tool handlers.
		if (currFrag == Frag.Analyze) {
			if (this._isPlayPending || this._isPlaying) {
				return;
			}
		}
		_userUiMode = 0;
		// Summary is passed, so this button always lands on Summary and resets the user panel to
		// its logged-in view.
		SwitchFrag(Frag.Summary);
	}

	public void OnEvent_ToolBalanceClick() {
		if (IsBlockUi()) {
			return;
		}

		if (currFrag == Frag.Analyze) {
			if (this._isPlayPending || this._isPlaying) {
				return;
			}
		}
		SwitchFrag(Frag.Balance);
	}

	public void OnEvent_ToolCogClick() {
		if (IsBlockUi()) {
			return;
		}

		if (currFrag == Frag.Analyze) {
			if (this._isPlayPending || this._isPlaying) {
				return;
			}
		}
		SwitchFrag(Frag.Cog);
	}

	public void OnEvent_ToolDistrClick() {
		if (IsBlockUi()) {
			return;
		}

		if (currFrag == Frag.Analyze) {
			if (this._isPlayPending || this._isPlaying) {
				return;
			}
		}
		SwitchFrag(Frag.Distr);
	}

	public void OnEvent_ToolAnalyzeClick() {
		if (IsBlockUi()) {
			return;
		}

		// Analysis needs a logged-in user and always restarts in Measure mode.
		if (string.IsNullOrEmpty(Session.selectedUserRegId)) {
			toast.Show("Log-in before try this.");
			return;
		}
		this._analMode = AnalyzeMode.Measure;

		SwitchFrag(Frag.Analyze);
	}

	public void OnEvent_ToolCameraClick() {
		if (IsBlockUi()) {
			return;
		}

		if (currFrag == Frag.Analyze) {
			if (this._isPlayPending || this._isPlaying) {
				return;
			}
		}
		SwitchFrag(Frag.Camera);
	}

	public void OnEvent_ToolSettingClick() {
		if (IsBlockUi()) {
			return;
		}

		if (currFrag == Frag.Analyze) {
			if (this._isPlayPending || this._isPlaying) {
				return;
			}
		}
		SwitchFrag(Frag.Setting);
	}

	/// <summary>
	/// Packs every frame file into saved.zip under the zip folder, replacing any earlier one, with
	/// compression level 0. It returns null if the record folder is missing or has no frames.
	/// </summary>
	private static string SaveReplay() {
		string dir = Session.GetCameraRecordDir();
		if (!Directory.Exists(dir)) {
			return null;
		}

		string[] all = Directory.GetFiles(dir);
		List<string> arr = new List<string>();
		for (int i = 0; i < all.Length; i++) {
			if (Session.IsCameraRecordFrameFile(all[i])) {
				arr.Add(all[i]);
			}
		}
		all = arr.ToArray();

		if (all.Length == 0) {
			return null;
		}

		string parentPath = Session.GetCameraRecordZipDir();
		if (!Directory.Exists(parentPath)) {
			Directory.CreateDirectory(parentPath);
		}

		string zipPath = Path.Combine(parentPath, "saved.zip");

		if (File.Exists(zipPath)) {
			File.Delete(zipPath);
		}

		using (var fs = File.Create(zipPath)) {
			using (var zipOut = new ZipOutputStream(fs)) {
				zipOut.SetLevel(0);

				for (int i = 0; i < all.Length; i++) {
					string srcPath = all[i];
					string localName = Path.GetFileName(srcPath);
					var fi = new FileInfo(srcPath);
					string entryName = ZipEntry.CleanName(localName);
					var zEntry = new ZipEntry(entryName);
					zEntry.DateTime = fi.LastWriteTime;
					zEntry.Size = fi.Length;
					zipOut.PutNextEntry(zEntry);

					byte[] buf = new byte[4096];
					using (var fileStream = File.OpenRead(srcPath)) {
						StreamUtils.Copy(fileStream, zipOut, buf);
					}
					zipOut.CloseEntry();
				}

				// The zip stream then closes the file stream as well; the outer using also
				// disposes it.
				zipOut.IsStreamOwner = true;
				zipOut.Close();
			}
		}

		return zipPath;
	}

	/// <summary>
	/// Shows a toast and waits 1.2 s before zipping on the main thread. It then asks for a name
	/// (defaulting to a timestamp) and copies saved.zip to it.
	/// </summary>
	public IEnumerator SaveReplayCoroutine() {
		this._isSavingReplay = true;
		toast.Show("Exporting movie sequence..");
		yield return new WaitForSeconds(1.2f);
		string zipFilePath = SaveReplay();
		if (zipFilePath == null) {
			toast.Show("No movie found or save failed.");
			this._isSavingReplay = false;
			yield break;
		}

		string fileNameWithoutExt = Util.GetShortDateTimeText(Util.GetUtcMilliseconds(), "-");
		inputPopup.Show("Enter file name for movie..", fileNameWithoutExt, (bool yes, string text) => {
			this._isSavingReplay = false;
			if (yes) {
				string fileName = (string.IsNullOrEmpty(text) ? fileNameWithoutExt : text) + ".zip";
				string finalPath = Path.Combine(Session.GetCameraRecordZipDir(), fileName);
				string parentPath = Path.GetDirectoryName(finalPath);
				if (!Directory.Exists(parentPath)) {
					Directory.CreateDirectory(parentPath);
				}
				// File.Copy without overwrite throws when the target exists. The catch then skips
				// its own message, because this toast has already reported the problem.
				if (File.Exists(finalPath)) {
					toast.Show("Copy failed!\nTarget file exist.");
				}
				bool isError = false;
				try {
					File.Copy(zipFilePath, finalPath);
				} catch (Exception e) {
					isError = true;
					if (!File.Exists(finalPath)) {
						toast.Show("Copy failed!\n" + e.Message);
					}
				}
				if (!isError) {
					toast.Show(string.Format("Exported and copied to {0}", fileName));
				}
			} else {
				toast.Show(string.Format("Exported as {0}", Path.GetFileName(zipFilePath)));
			}
		});
	}

	/// <summary>
	/// Exports only when no run is active, no export is underway and a finished replay exists.
	/// </summary>
	public void OnEvent_ReplaySaveClick() {
		if (_isPlayPending || _isPlaying) {
			return;
		}
		if (this._isSavingReplay) {
			return;
		}
		if (!IsReplayActive()) {
			toast.Show("Movie not exist or disk is busy.");
			return;
		}

		StartCoroutine(SaveReplayCoroutine());
	}

	/// <summary>
	/// Cycles idle to countdown, then countdown or recording back to idle. A negative playMode is
	/// an internal stop that gets past IsBlockUi, and stopping leaves _playMode unchanged.
	/// </summary>
	public void OnEvent_PlayClick(int playMode) {
		if (IsBlockUi() && playMode >= 0) {
			return;
		}

		if (currFrag == Frag.Analyze) {
			this._isVerticalMode = false;
		}

		if (_isPlayPending) {
			_isPlayPending = false;
			toast.Show("Stop");
			if (_isSettingSoundSystem) {
				PlaySound(audioStop);
			}
		} else if (_isPlaying) {
			_isPlaying = false;
			toast.Show("Stop");
			if (_isSettingSoundSystem) {
				PlaySound(audioStop);
			}
		} else {
			_isPlayPending = true;
			_playMode = playMode;
			this._isVerticalMode = false;
			// Vertical sensor order applies only to Balance and COG runs, from their settings;
			// Analyze always forces it off.
			switch (currFrag) {
				case Frag.Balance: {
					this._isVerticalMode = this._isSettingBalanceVertical;
					break;
				}
				case Frag.Cog: {
					this._isVerticalMode = this._isSettingCogVertical;
					break;
				}
			}
			_playClickTime = Time.time;
			_playClickTick = Util.GetUtcMilliseconds();
			toast.Show("Ready...");
			if (playForeTime >= 0.5f) {
				if (_isSettingSoundSystem) {
					PlaySound(audioReady);
				}
			}
		}

		Refresh();
	}

	public void OnEvent_RawGraphModeClick() {
		if (IsBlockUi()) {
			return;
		}

		_rawGraphMode = (_rawGraphMode + 1) % 3;
		Util.UiSwitch(switchByRawGraphMode, _rawGraphMode);
		return;
	}

	/// <summary>
	/// Moves the cursor from the slider. For example, 0.5 on 1001 samples gives 500, while under 10
	/// samples the cursor stays on the last one.
	/// </summary>
	public void OnEvent_TrackSliderChange(float value) {
		if (_ignoreTrackSliderChange) {
			return;
		}

		int size = _recordBuffer.Size();
		if (size < 10) {
			_cursorIndex = Mathf.Max(0, size - 1);
		} else {
			_cursorIndex = Mathf.RoundToInt(value * (size - 1));
		}
	}

	public void OnEvent_ForeTimerClick() {
		if (IsBlockUi()) {
			return;
		}

		if (_isPlayPending || _isPlaying) {
			return;
		}

		// Any number that parses is accepted as the countdown.
		inputPopup.Show("Enter time in seconds..", playForeTime.ToString("0.0"), (bool yes, string text) => {
			if (yes) {
				float f;
				if (float.TryParse(text, out f)) {
					playForeTime = f;
					Refresh();
				}
			}
		});
	}

	public void OnEvent_PostTimerClick() {
		if (IsBlockUi()) {
			return;
		}

		Refresh();
	}
	#endregion Common Event

	#region User Tab
	[SerializeField] public ScrollRect userListScrollRect;
	[SerializeField] public RectTransform userListElemPrefab;
	[SerializeField] public ActivateConfig[] switchByUserUiMode;
	[SerializeField] public ActivateConfig switchByUserLoggedIn;
	[SerializeField] public Text userLoginNameLabel;
	[SerializeField] public Text userCreateRegIdLabel;
	[SerializeField] public Text userCreateNameLabel;
	[SerializeField] public Text userCreatePassLabel;
	[SerializeField] public Text userCreateGenderLabel;
	[SerializeField] public string[] userGenderStrings;
	bool _userSnapSaving;
	/// <summary>
	/// 0 is the logged-in view, 1 the user list and 2 the create form, in the order of
	/// switchByUserUiMode.
	/// </summary>
	int _userUiMode;
	UserSchema _userCreateSchema;

	private void _Refresh_User() {
		Util.UiSwitch(this.switchByUserUiMode, this._userUiMode);
		Util.UiActivate(this.switchByUserLoggedIn, Session.selectedUserRegId != null);

		if (this._userUiMode == 0) {
			UserSchema sel = (Session.selectedUserRegId == null ? null : Session.usersByRegId[Session.selectedUserRegId]);
			if (this.userLoginNameLabel != null && sel != null) {
				userLoginNameLabel.text = (sel.regId + " " + sel.name);
			}
		}

		if (this._userUiMode == 2) {
			this.userCreateRegIdLabel.text = "RegId: " + this._userCreateSchema.regId;
			this.userCreateNameLabel.text = "Name: " + this._userCreateSchema.name;
			var sb = new StringBuilder();
			sb.Append("Pass: ");
			// The password is shown as one asterisk per character.
			for (int i = 0; i < this._userCreateSchema.pass.Length; i++) {
				sb.Append('*');
			}
			this.userCreatePassLabel.text = sb.ToString();
			this.userCreateGenderLabel.text = "Gender: " + userGenderStrings[this._userCreateSchema.gender];
		}
	}

	/// <summary>
	/// Opens the user list and lays out one row per sorted user, reusing existing rows before
	/// creating new ones, each row prefab height below the last.
	/// </summary>
	public void OnEvent_UserListClick() {
		if (IsBlockUi()) {
			return;
		}

		if (this._userSnapSaving) {
			toast.Show("Snap in progress...");
			return;
		}
		_userUiMode = 1;
		Refresh();

		this.userListElemPrefab.gameObject.SetActive(false);
		float prefabY = this.userListElemPrefab.rect.height;
		this.userListScrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, prefabY * Session.usersSorted.Count);
		UserListElem pelem = userListElemPrefab.GetComponent<UserListElem>();
		List<UserListElem> elems = new List<UserListElem>(userListScrollRect.content.GetComponentsInChildren<UserListElem>());
		int ie = elems.IndexOf(pelem);
		if (ie > 0) {
			elems.RemoveAt(ie);
		}
		if (elems.Count > Session.usersSorted.Count) {
			elems.RemoveRange(Session.usersSorted.Count, elems.Count - Session.usersSorted.Count);
		}
		float prefabX = userListElemPrefab.anchoredPosition.x;
		for (int i = 0; i < Session.usersSorted.Count; i++) {
			RectTransform rt;
			UserListElem elem;
			if (i >= elems.Count) {
				rt = Instantiate(userListElemPrefab, userListScrollRect.content);
				elem = rt.GetComponent<UserListElem>();
				elems.Add(elem);
			} else {
				elem = elems[i];
				rt = elem.GetComponent<RectTransform>();
			}
			rt.gameObject.SetActive(true);
			rt.anchoredPosition = new Vector2(prefabX, -prefabY * i);
			elem.userSchema = Session.usersSorted[i];
			elem.Refresh();
		}
	}

	public void OnEvent_UserElemClick(UserListElem elem) {
		if (IsBlockUi()) {
			return;
		}

		if (this._userSnapSaving) {
			toast.Show("Snap in progress...");
			return;
		}
		inputPopup.Show("Enter password:", string.Empty, (bool yes, string text) => {
			if (yes) {
				// Logs in only when the typed password matches the stored one exactly.
				if (elem.userSchema.pass == text) {
					Session.selectedUserRegId = elem.userSchema.regId;
					this._userUiMode = 0;
					this.Refresh();
					this.toast.Show(string.Format("Logged in as {0}", elem.userSchema.name));
				} else {
					this.toast.Show("Password incorrect.");
				}
			}
		});
	}

	/// <summary>
	/// Starts a new user form with the first free id. The id is a letter A..Z plus five digits,
	/// skipping any 6-character prefix already used by a project folder name longer than 6; with
	/// A00001 and A00002 taken it picks A00003.
	/// </summary>
	public void OnEvent_UserCreateClick() {
		if (IsBlockUi()) {
			return;
		}

		Session.selectedUserRegId = null;
		this._userUiMode = 2;
		this._userCreateSchema = new UserSchema {
			regId = null,
			name = string.Empty,
			pass = string.Empty,
			gender = 0,
		};
		string prDir = Session.GetProjectDir();
		string[] dirs = Directory.GetDirectories(prDir);
		List<string> counts = new List<string>();
		for (int i = 0; i < dirs.Length; i++) {
			string dn = Path.GetFileName(dirs[i]);
			if (dn.Length <= 6) {
				continue;
			}
			string cnt = dn.Substring(0, 6);
			int ii = counts.BinarySearch(cnt);
			if (ii < 0) {
				// Inserting at the complement of the search result keeps the list sorted, so the
				// binary searches stay valid.
				counts.Insert(~ii, cnt);
			}
		}
		for (char l = 'A'; this._userCreateSchema.regId == null && l <= 'Z'; l++) {
			for (int r = 1; r <= 99999; r++) {
				string nv = string.Format("{0}{1:00000}", l, r);
				if (counts.BinarySearch(nv) < 0) {
					this._userCreateSchema.regId = nv;
					break;
				}
			}
		}
		Refresh();
	}

	public void OnEvent_UserCreateNameClick() {
		if (IsBlockUi()) {
			return;
		}

		inputPopup.Show("Enter user name:", this._userCreateSchema.name, (bool yes, string text) => {
			if (yes) {
				this._userCreateSchema.name = text;
				Refresh();
			}
		});
	}

	public void OnEvent_UserCreatePassClick() {
		if (IsBlockUi()) {
			return;
		}

		inputPopup.Show("Enter password:", string.Empty, (bool yes, string text) => {
			if (yes) {
				this._userCreateSchema.pass = text;
				Refresh();
			}
		});
	}

	public void OnEvent_UserCreateGenderClick() {
		if (IsBlockUi()) {
			return;
		}

		// Gender cycles 0, 1, 2 and back to 0.
		this._userCreateSchema.gender = (this._userCreateSchema.gender + 1) % 3;
		Refresh();
	}

	public void OnEvent_UserCreateSaveClick() {
		if (IsBlockUi()) {
			return;
		}

		if (string.IsNullOrEmpty(this._userCreateSchema.name)) {
			this.toast.Show("No name supplied.");
			return;
		}
		if (string.IsNullOrEmpty(this._userCreateSchema.pass)) {
			this.toast.Show("No password supplied.");
			return;
		}
		// Saves only after the password is typed again and matches; a successful save also logs
		// the new user in.
		this.inputPopup.Show("Enter password again:", string.Empty, (bool yes, string text) => {
			if (yes) {
				if (this._userCreateSchema.pass == text) {
					if (Session.SaveUser(this._userCreateSchema)) {
						Session.selectedUserRegId = this._userCreateSchema.regId;
						this._userUiMode = 0;
						this.Refresh();
						this.toast.Show("Saved and logged in.");
					} else {
						this.toast.Show("Saving error.");
					}
				} else {
					this.toast.Show("Password incorrect.");
				}
			}
		});
	}

	public void OnEvent_UserCreateCancelClick() {
		if (IsBlockUi()) {
			return;
		}

		this._userUiMode = 0;
		this.Refresh();
	}

	public void OnEvent_UserLogoutClick() {
		if (IsBlockUi()) {
			return;
		}

		if (Session.selectedUserRegId == null) {
			return;
		}
		if (this._userSnapSaving) {
			toast.Show("Snap in progress...");
			return;
		}
		Session.selectedUserRegId = null;
		Refresh();
		toast.Show("Logged out.");
	}

	/// <summary>
	/// Waits by frames, so at least one frame always passes even for a tiny wait.
	/// </summary>
	private IEnumerator WaitForSeconds(float waitSeconds, Action callback) {
		float waitStartTime = Time.time;
		do {
			yield return null;
		} while (Time.time - waitStartTime < waitSeconds);
		callback();
	}

	/// <summary>
	/// Polls each frame until the file appears or the time runs out, then reports whether it
	/// exists.
	/// </summary>
	private IEnumerator WaitForScreenshotGenerate(string path, float maxWaitSeconds, Action<bool> callback) {
		float waitStartTime = Time.time;
		do {
			yield return null;
		} while (Time.time - waitStartTime < maxWaitSeconds && !File.Exists(path));
		if (File.Exists(path)) {
			callback(true);
		} else {
			callback(false);
		}
	}

	/// <summary>
	/// Takes a screenshot into the snap folder, waits up to 1 s for the file, then asks for a name
	/// and moves the file into the user's project folder, or deletes it on cancel.
	/// </summary>
	public void OnEvent_UserSnapClick() {
		if (IsBlockUi()) {
			return;
		}

		if (Session.selectedUserRegId == null) {
			return;
		}
		if (this._userSnapSaving) {
			toast.Show("Snap in progress...");
			return;
		}

		string fileNameWithoutExt = Util.GetShortDateTimeText(Util.GetUtcMilliseconds(), "-");
		string fileName = fileNameWithoutExt + ".png";
		string projDir = Session.GetProjectDir();
		string userDir = Session.GetUnitySnapDir();
		UserSchema user = Session.usersByRegId[Session.selectedUserRegId];
		string finalDir = string.Format("{0}/{1}", projDir, user.uniqueDirName);
		if (!Directory.Exists(finalDir)) {
			Directory.CreateDirectory(finalDir);
		}
		string tmpParent = userDir;
		string tmpCanonicalPath = userDir + "/" + fileName;
		string tmpRelativePath = fileName;
		if (!Directory.Exists(tmpParent)) {
			Directory.CreateDirectory(tmpParent);
		}

		this._userSnapSaving = true;
		// The toast is hidden, and at least one frame passes before the capture, so it is not in
		// the image.
		toast.Hide();
		StartCoroutine(WaitForSeconds(0.01f, () => {
			// The relative file name is expected to appear under GetUnitySnapDir, which is the
			// path polled below.
			Application.CaptureScreenshot(tmpRelativePath);
			StartCoroutine(WaitForScreenshotGenerate(tmpCanonicalPath, 1.0f, (generated) => {
				this._userSnapSaving = false;
				if (!generated) {
					toast.Show("Snap Failed.");
					return;
				}
				inputPopup.Show("Input file name", fileNameWithoutExt, (bool yes, string newName) => {
					if (yes) {
						fileName = newName + ".png";
						string finalPath = string.Format("{0}/{1}/{2}", projDir, user.uniqueDirName, fileName);
						// An existing file of that name is deleted first, since File.Move does not
						// overwrite.
						if (File.Exists(finalPath)) {
							File.Delete(finalPath);
						}
						File.Move(tmpCanonicalPath, finalPath);
						toast.Show(string.Format("Sanp Saved as\r\n{0}", fileName));
					} else {
						File.Delete(tmpCanonicalPath);
						toast.Show("Snap Canceled.");
					}
				});
			}));
		}));

	}

	#endregion User Tab

	#region Balance Tab
	public void OnEvent_BalanceControlClick(int control) {
		if (IsBlockUi()) {
			return;
		}

		switch (control) {
			case 0: {
				break;
			}

			case 1: {
				_balGraphOn = !_balGraphOn;
				Refresh();
				toast.Show(string.Format("Graph: {0}", _balGraphOn ? "ON" : "OFF"));
				break;
			}
			case 2: {
				OnEvent_ReplaySaveClick();
				break;
			}
		}
	}

	public void OnEvent_BalanceThresholdClick(int mode) {
		if (IsBlockUi()) {
			return;
		}

		// Steps through the threshold list with wraparound: 0 goes forward, 1 goes back and
		// anything else resets to 0. From 50, forward wraps to 0.
		int index = Mathf.Max(0, Array.IndexOf(_balanceThresholdArray, _balanceThreshold));
		if (mode == 0) {
			index = (index + 1) % _balanceThresholdArray.Length;
		} else if (mode == 1) {
			index = (index + _balanceThresholdArray.Length - 1) % _balanceThresholdArray.Length;
		} else {
			index = 0;
		}
		_balanceThreshold = _balanceThresholdArray[index];

		Refresh();
	}
	#endregion Balance Tab

	#region COG Tab
	public void OnEvent_CogControlClick(int control) {
		if (IsBlockUi()) {
			return;
		}

		switch (control) {
			case 0: {
				break;
			}
			case 1: {
				OnEvent_CogGraphClick();
				break;
			}
			case 2: {
				OnEvent_ReplaySaveClick();
				break;
			}
		}
	}

	/// <summary>
	/// Moves a zone edge by 2 percent, kept within -100..100; for example, 99 + 2 becomes 100.
	/// </summary>
	public void _ModifyCogZoneValue(ref int value, bool inc) {
		if (inc) {
			value += 2;
		} else {
			value -= 2;
		}

		value = Mathf.Clamp(value, -100, 100);
	}

	public void OnEvent_CogZoneClick(int mode) {
		if (IsBlockUi()) {
			return;
		}

		// mode / 2 picks the edge (X1, X2, Y1, Y2) and an even mode increases it; mode 5, for
		// example, decreases zoneY1.
		bool z = (mode & 1) == 0;
		switch (mode / 2) {
			case 0: {
				_ModifyCogZoneValue(ref Session.cogConfigBundle.zoneX1, z);
				break;
			}
			case 1: {
				_ModifyCogZoneValue(ref Session.cogConfigBundle.zoneX2, z);
				break;
			}
			case 2: {
				_ModifyCogZoneValue(ref Session.cogConfigBundle.zoneY1, z);
				break;
			}
			case 3: {
				_ModifyCogZoneValue(ref Session.cogConfigBundle.zoneY2, z);
				break;
			}
		}

		Refresh();
	}

	public void OnEvent_CogGraphClick() {
		if (IsBlockUi()) {
			return;
		}

		_cogMainGraph = (_cogMainGraph + 1) % 3;
		Refresh();
		toast.Show("Graph rotation");
	}
	#endregion COG Tab

	#region Distribution Tab
	public void OnEvent_DistrValueModeClick() {
		if (IsBlockUi()) {
			return;
		}

		_distrIsValueMode = true;
		Refresh();
		toast.Show("Value mode");
	}

	public void OnEvent_DistrPercentModeClick() {
		if (IsBlockUi()) {
			return;
		}

		_distrIsValueMode = false;
		Refresh();
		toast.Show("Percent mode");
	}

	public void OnEvent_DistrControlClick(int control) {
		if (IsBlockUi()) {
			return;
		}

		switch (control) {
			case 0: {
				break;
			}
			case 1: {
				OnEvent_DistrSwitchGraphClick();
				break;
			}
			case 2: {
				OnEvent_ReplaySaveClick();
				break;
			}
		}
	}

	public void OnEvent_DistrSwitchGraphClick() {
		if (IsBlockUi()) {
			return;
		}

		this._distrIsGraphOn = !this._distrIsGraphOn;
		Refresh();
		toast.Show(string.Format("Graph: {0}", this._distrIsGraphOn ? "ON" : "OFF"));
	}

	public void OnEvent_DistrSwitchLabelClick() {
		if (IsBlockUi()) {
			return;
		}

		this._distrIsLabelOn = !this._distrIsLabelOn;
		Refresh();
		toast.Show(string.Format("Label: {0}", this._distrIsLabelOn ? "ON" : "OFF"));
	}
	#endregion Distribution tab

	#region Setting Tab
	public void OnEvent_SettingMainModeClick(int modeInt) {
		if (IsBlockUi()) {
			return;
		}

		switch ((SettingMode)modeInt) {
			case SettingMode.Sound: {
				this.settingMainRoot.SetActive(false);
				this.settingSoundRoot.SetActive(true);
				break;
			}
			case SettingMode.BalanceItems: {
				this._isSettingBalanceVertical = !this._isSettingBalanceVertical;
				this.Refresh();
				break;
			}
			case SettingMode.CogItems: {
				this._isSettingCogVertical = !this._isSettingCogVertical;
				this.Refresh();
				break;
			}
			case SettingMode.Guide: {
				UnityEngine.Application.OpenURL(this.settingGuidUrl);
				break;
			}
		}
	}

	public void OnEvent_SettingSoundItemClick(int item) {
		if (IsBlockUi()) {
			return;
		}

		switch (item) {
			case 0: {
				_isSettingSoundSystem = !_isSettingSoundSystem;
				break;
			}
			case 1: {
				_isSettingSoundBalance = !_isSettingSoundBalance;
				break;
			}
			case 2: {
				_isSettingSoundCog = !_isSettingSoundCog;
				break;
			}
			// Any other item returns from the sound panel to the main settings panel.
			default: {
				this.settingMainRoot.SetActive(true);
				this.settingSoundRoot.SetActive(false);
				break;
			}
		}
		Refresh();
	}
	#endregion Setting Tab

	#region Analyze

	#region UI Events
	public void OnEvent_AnalCameraAspectRatioClick() {
		if (IsBlockUi()) {
			return;
		}

		// The new ratio is saved and the camera dropped, so the Refresh call reconnects it with
		// the matching preview scale.
		Session.systemConfig.isCameraAspectRatio4Over3 = !Session.systemConfig.isCameraAspectRatio4Over3;
		Session.SaveSystemConfig();
		camController.Disconnect();
		camController.gameObject.SetActive(false);
		Refresh();
	}

	public void OnEvent_AnalHelpClick() {
		if (IsBlockUi()) {
			return;
		}

		analHelpView.Show();
	}

	public void OnEvent_AnalPushUpClick() {
		if (IsBlockUi()) {
			return;
		}

		this._analIsPushUp = !this._analIsPushUp;
		Refresh();
	}

	public void OnEvent_AnalConfigClick() {
		if (IsBlockUi()) {
			return;
		}

		// Entering Config or Pointing selects marker 0 and resets zoom and pan.
		_analMode = AnalyzeMode.Config;
		_analSelectedPoint = 0;
		_dragViewAnalConfig.snapZoom = 100;
		_dragViewAnalConfig.snapSpan = Vector2.zero;
		Refresh();
	}

	public void OnEvent_AnalPointingClick() {
		if (IsBlockUi()) {
			return;
		}

		_analMode = AnalyzeMode.Pointing;
		_analSelectedPoint = 0;
		_dragViewAnalPoint.snapZoom = 100;
		_dragViewAnalPoint.snapSpan = Vector2.zero;
		Refresh();
	}

	public void OnEvent_AnalResultClick() {
		if (IsBlockUi()) {
			return;
		}

		_analMode = AnalyzeMode.Result;
		Refresh();
	}

	public void OnEvent_AnalConfigCloseClick() {
		if (IsBlockUi()) {
			return;
		}

		_analMode = AnalyzeMode.Measure;
		// The Config reference points and lengths are written to analyzeConfig.json when the
		// editor closes.
		Session.SaveCustomSchemaToJson(Session.analyzeConfig, "analyzeConfig.json");

		Refresh();
		toast.Show("Reference configuration saved.");
	}

	public void OnEvent_AnalPointingCloseClick() {
		if (IsBlockUi()) {
			return;
		}

		_analMode = AnalyzeMode.Measure;
		Refresh();
	}

	public void OnEvent_AnalPointingGuildeClick() {
		if (IsBlockUi()) {
			return;
		}

		analPointGuideBig.SetActive(!analPointGuideBig.activeSelf);
	}

	public void OnEvent_AnalResultCloseClick() {
		if (IsBlockUi()) {
			return;
		}

		_analMode = AnalyzeMode.Measure;
		Refresh();
	}

	public void OnEvent_AnalConfigBaseWidthClick() {
		if (IsBlockUi()) {
			return;
		}

		inputPopup.Show("Refrence width (cm)", Session.analyzeConfig.horiLenCm.ToString("0.00"), (bool yes, string txt) => {
			float f;
			if (yes && float.TryParse(txt, out f)) {
				Session.analyzeConfig.horiLenCm = f;
				Refresh();
				toast.Show(string.Format("New reference width: {0:0.00}", Session.analyzeConfig.horiLenCm));
			}
		});
	}

	public void OnEvent_AnalConfigBaseHeightClick() {
		if (IsBlockUi()) {
			return;
		}

		inputPopup.Show("Refrence height (cm)", Session.analyzeConfig.vertLenCm.ToString("0.00"), (bool yes, string txt) => {
			float f;
			if (yes && float.TryParse(txt, out f)) {
				Session.analyzeConfig.vertLenCm = f;
				Refresh();
				toast.Show(string.Format("New reference height: {0:0.00}", Session.analyzeConfig.vertLenCm));
			}
		});
	}

	public void OnEvent_AnalConfigZoomOut() {
		if (IsBlockUi()) {
			return;
		}

		SnapViewInfo ac = _dragViewAnalConfig;
		// Steps one entry down the zoom list and stops at 100.
		int index = Array.IndexOf(_zooms, ac.snapZoom);
		if (index > 0) {
			ac.snapZoom = _zooms[index - 1];
			Refresh();
		}
	}

	public void OnEvent_AnalConfigZoomIn() {
		if (IsBlockUi()) {
			return;
		}

		SnapViewInfo ac = _dragViewAnalConfig;
		// Steps one entry up and stops at the largest zoom.
		int index = Array.IndexOf(_zooms, ac.snapZoom);
		if (index < _zooms.Length - 1) {
			ac.snapZoom = _zooms[index + 1];
			Refresh();
		}
	}

	#endregion UI Events

	public static void UtilSetImageColor(Component anyCompo, Color color) {
		Image img = anyCompo.GetComponent<Image>();
		img.color = color;
	}

	private void UtilSetToolButtonColors(Button targetButton, int index, bool isActive) {
		targetButton.GetComponent<Image>().sprite = isActive ? toolImagesActive[index] : toolImagesGrayed[index];
	}

	/// <summary>
	/// Sets both normal and highlighted colours so hovering does not change how the active state
	/// looks.
	/// </summary>
	private void UtilSetControlButtonColors(Button targetButton, bool isActive) {
		if (targetButton == null) {
			return;
		}
		ColorBlock colorBlock = targetButton.colors;
		if (isActive) {
			colorBlock.normalColor = controlActiveBgColor;
			colorBlock.highlightedColor = controlActiveBgColor;
		} else {
			colorBlock.normalColor = controlNormalBgColor;
			colorBlock.highlightedColor = controlNormalBgColor;
		}
		targetButton.colors = colorBlock;
	}
	#endregion Analyze
}
