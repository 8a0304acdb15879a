/*
 * Wraps a native display engine from core.dll. Static members set up the shared display layer
 * once, and each instance owns one native engine pointer that view, background, cursor and input
 * calls are forwarded through. Init picks a font, starts the native display, records the GL
 * strings and projection depth, and creates the scheduler that EnqueueTask and EnqueueDispose use;
 * FinishDisp tears this down after disposing every registered engine. Every instance call runs
 * inside an in-use region that holds the engine's read lock, so Dispose, which takes the write
 * lock, cannot free the native engine mid-call. Touch input is turned into mouse, drag, rotate and
 * wheel calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Hi.Geom;
using Hi.Native;
using Hi.Licenses;
using Conversions;

namespace Hi.Disp {
	public unsafe class DispEngine : IDisposable, IGetDispEngine {
		public const string CoreDll = "core.dll";
		static bool IsInitialized { get; set; } = false;
		/// <summary>
		/// Reads and writes a process-wide native flag, not a per-engine one; the setter throws
		/// InvalidOperationException unless the license session has the SuppressDefaultLogo
		/// feature, and the getter has no such check.
		/// </summary>
		public static bool EnableSuppressDefaultLogo {
			get => disp_engine_t.GetEnableSuppressDefaultLogo()!=0;
			set {
				if (License.IsLoggedIn(AuthFeature.SuppressDefaultLogo))
					disp_engine_t.SetEnableSuppressDefaultLogo(value ? 1 : 0);
				else
					throw new InvalidOperationException($"Set {nameof(AuthFeature.SuppressDefaultLogo)} feature in License.cs and the license server.");
			}
		}

		#region thread_local
		/// <summary>
		/// Maps each live native engine pointer to its managed wrapper, so code holding only the
		/// pointer can find the instance; entries are added in the constructor and removed in
		/// Dispose.
		/// </summary>
		static readonly ConcurrentDictionary<IntPtr, DispEngine> allEngines = new();
		
		/// <summary>
		/// Stays null until Init runs, which makes the Enqueue methods return null and FinishDisp
		/// skip it.
		/// </summary>
		static DispTaskScheduler DispThread { get; set; } = null;
		
		/// <summary>
		/// Thread-static so that a snapshot on one thread does not mark frames drawn on other
		/// threads.
		/// </summary>
		[ThreadStatic] static bool isSnapshotFrame = false;
		/// <summary>
		/// Per engine and per thread nesting depth of the in-use region; the ReaderWriterLockSlim
		/// created with default options does not allow recursive read locks, so this count lets
		/// nested calls on one thread take the read lock only once.
		/// </summary>
		readonly ThreadLocal<int> lockCount = new();

		[DllImport(CoreDll, EntryPoint = "init_disp")]
		static extern int init_disp(out double proj_depth);

		[DllImport(CoreDll, EntryPoint = "finish_disp")]
		static extern void finish_disp();

		[DllImport(CoreDll, EntryPoint = "disp__gl_vendor")]
		static extern nint disp__gl_vendor();

		[DllImport(CoreDll, EntryPoint = "disp__gl_renderer")]
		static extern nint disp__gl_renderer();

		[DllImport(CoreDll, EntryPoint = "disp__gl_version")]
		static extern nint disp__gl_version();

		[DllImport(CoreDll, EntryPoint = "get_disp_context")]
		internal static extern nint get_disp_context();

		/// <summary>
		/// Discards the context pointer returned by the native call; IsOnDispThread reports
		/// afterwards whether the current thread has one.
		/// </summary>
		internal static void CreateThreadLocalDispContext() => new_disp_context();

		public static void DeleteDispContext() => delete_disp_context();

		internal static ConcurrentDictionary<nint, DispEngine> Engines => allEngines;


		public static bool IsGlAvailable { get; private set; } = false;
		public static string GlVendor { get; private set; } = null;
		public static string GlRenderer { get; private set; } = null;
		public static string GlVersion { get; private set; } = null;

		/// <summary>
		/// Runs its body once per process; later calls return at once, even with a different font,
		/// and a failed GL start still sets IsInitialized, so Init is not retried.
		/// </summary>
		public static void Init(string fontFile = null) {
			if (IsInitialized) return;

			// Use the embedded font blob.
			if (fontFile == null ||
			    fontFile.Equals(Strings.Hi_HiDisp_DispEngine___embedded____, StringComparison.Ordinal) ||
			    fontFile.Equals(Strings.Hi_HiDisp_DispEngine_defaultFontFile, StringComparison.Ordinal)) {
				var bytes = HiDispFontEmbedded.GetBytes();
				disp__set_font_memory(bytes, bytes.Length);
			} else {
				FontFile = fontFile;
			}

			// A zero return from init_disp means GL started; the GL strings are read either way
			// and may be null.
			IsGlAvailable = init_disp(out var proj_depth) == 0;
			GlVendor   = MarshalGlString(() => disp__gl_vendor());
			GlRenderer = MarshalGlString(() => disp__gl_renderer());
			GlVersion  = MarshalGlString(() => disp__gl_version());

			// Keeps the depth reported by init_disp only when GL started, otherwise 0.
			ContextProjDepth = IsGlAvailable ? proj_depth : 0;

			// The scheduler is created only after the native display is initialised, so queued
			// tasks never run before it.
			DispThread = new DispTaskScheduler();
			Pickable.Init();

			IsInitialized = true;
		}

		// Returns null when the native getter is missing, or when it yields NULL
		// or an empty string.
		static string MarshalGlString(Func<IntPtr> getter) {
			try {
				var p = Marshal.PtrToStringAnsi(getter());
				return string.IsNullOrEmpty(p) ? null : p;
			}
			catch (EntryPointNotFoundException) {
				return null;
			}
		}

		

		public void ClearCache() {
			// A disposed engine makes this a no-op rather than an error; every instance member
			// below follows the same pattern and returns a default value when disposed.
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.ClearCache(this_);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public static double ContextProjDepth { get; private set; } = 0;
		
		/// <summary>
		/// True only on a thread that has a native display context, such as one set up by
		/// CreateThreadLocalDispContext.
		/// </summary>
		public static bool IsOnDispThread => get_disp_context() != IntPtr.Zero;
		#endregion
		

		#region member
		#region dispthread
		readonly ReaderWriterLockSlim disposeLock = new();

		[DllImport(CoreDll, EntryPoint = "disp__gl_resident_num")]
		static extern long disp__gl_resident_num();

		[DllImport(CoreDll, EntryPoint = "disp__live_raw_context_num")]
		static extern int disp__live_raw_context_num();

		[DllImport(CoreDll, EntryPoint = "disp__share_group_generation")]
		static extern ulong disp__share_group_generation();

		[DllImport(CoreDll, EntryPoint = "disp__notify_scene_changed")]
		static extern void disp__notify_scene_changed();

		
		/// <summary>
		/// Returns -1 when core.dll lacks the export; unlike the two members below, the missing
		/// export is not remembered, so each read retries the call and catches the exception again.
		/// </summary>
		public static long GlResidentNum
		{
			get
			{
				try
				{
					return disp__gl_resident_num();
				}
				catch (EntryPointNotFoundException)
				{
					
					return -1;
				}
			}
		}

		
		public static int LiveRawContextNum
		{
			get
			{
				try
				{
					return disp__live_raw_context_num();
				}
				catch (EntryPointNotFoundException)
				{
					return -1;
				}
			}
		}

		
		
		/// <summary>
		/// Volatile flag set once the export is found missing, so later reads skip the call and its
		/// exception and return 0 directly.
		/// </summary>
		static volatile bool shareGroupUnexported = false;
		public static ulong ShareGroupGeneration
		{
			get
			{
				
				if (shareGroupUnexported) return 0;

				try
				{
					return disp__share_group_generation();
				}
				catch (EntryPointNotFoundException)
				{
					shareGroupUnexported = true;
					
					return 0;
				}
			}
		}

		
		/// <summary>
		/// Same caching as shareGroupUnexported: after the first EntryPointNotFoundException,
		/// NotifySceneChanged becomes a no-op.
		/// </summary>
		static volatile bool notifyNativeUnexported = false;
		public static void NotifySceneChanged()
		{
			if (notifyNativeUnexported) return;
			try
			{
				disp__notify_scene_changed();
			}
			catch (EntryPointNotFoundException)
			{
				notifyNativeUnexported = true;
			}
		}

		
		public static bool IsSnapshotFrame => isSnapshotFrame;

		
		
		public static TimeSpan DisplayThreadIdleRelease => DispTaskScheduler.IdleTimeout;

		/// <summary>
		/// Returns null instead of a task when Init has not run, so callers awaiting the result
		/// must handle null.
		/// </summary>
		public static Task EnqueueTask(Task task) {
			return DispThread?.Schedule(task);
		}
		public static Task<T> EnqueueTask<T>(Task<T> task) {
			return DispThread?.Schedule(task);
		}
		public static Task EnqueueDispose(IDisposable disposable) {
			return DispThread?.ScheduleDisposable(disposable);
		}

        
        public static event Action FinishingDisp;
        /// <summary>
        /// Copies the engine values with ToArray first, because each Dispose removes its own entry
        /// from allEngines while the loop runs. Failures in one engine are swallowed so the rest
        /// are still disposed. Then FinishingDisp subscribers run, the scheduler is disposed, and
        /// the native display is finished last, after all engines are freed.
        /// </summary>
        public static void FinishDisp() {
            foreach (var engine in allEngines.Values.ToArray()) {
                try { engine.Dispose(); }
                catch (Exception) {}
            }

            FinishingDisp?.Invoke();
            DispThread?.Dispose();
            finish_disp();
        }

		#endregion


		#region font
        [DllImport(CoreDll, EntryPoint = "disp__set_font_file", CharSet = CharSet.Ansi)]
        static extern void disp__set_font_file(string font_file_path);

		[DllImport(CoreDll, EntryPoint = "disp__set_font_memory")]
		static extern void disp__set_font_memory(byte[] bytes, int count);

		/// <summary>
		/// Setting null switches back to the built-in font bytes; any other value is treated as a
		/// file path and handed to the native side at once.
		/// </summary>
		public static string FontFile {
			get => fontFile;

			set {
				fontFile = value;
				if (value == null) {
					var bytes = HiDispFontEmbedded.GetBytes();
					disp__set_font_memory(bytes, bytes.Length);
				}
				else
					disp__set_font_file(fontFile);
			}
		}
		static string fontFile = null;

		public const string defaultFontFile = "(embedded)";
		const string relativePathOfDefaultFontFile = "Font/WCL06.ttf";
		#endregion


		#region torch
        
        
        [DllImport(CoreDll, EntryPoint = "new_disp_context")]
        internal static extern nint new_disp_context();

		[DllImport(CoreDll, EntryPoint = "delete_disp_context")] 
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool delete_disp_context();
		#endregion


		#region torch-lock
		[DllImport(CoreDll, EntryPoint = "disp_torch__lock")]
		static extern IntPtr disp_torch__lock();

		
		/// <summary>
		/// The returned pointer must be passed to UnlockGlContext to release the lock; calls should
		/// be paired.
		/// </summary>
		public static IntPtr LockGlContext() => disp_torch__lock();

		[DllImport(CoreDll, EntryPoint = "disp_torch__unlock")]
		static extern void disp_torch__unlock(IntPtr disp_torch_p);
		
		public static void UnlockGlContext(IntPtr disp_torch_p) => disp_torch__unlock(disp_torch_p);
		#endregion


		#region member
		/// <summary>
		/// Native engine owned by this instance; null after Dispose, and every use is guarded by
		/// the in-use region so it is never read after being freed.
		/// </summary>
		internal disp_engine_t* this_;

		public IDisplayee Displayee { get; set; }

		/// <summary>
		/// Built from the X axis and -π/2 through the mat4d_t constructor; the setter stores any
		/// value without passing it to the native engine.
		/// </summary>
		public mat4d_t PrincipleView { get; set; } = new mat4d_t(new vec3d_t(1, 0, 0), -Math.PI/2);

		public unsafe delegate void FrameReadyDelegate(byte* bgra_unsignedbyte_pixels, int w, int h, FramePins pins);

		public event FrameReadyDelegate FrameReady;

		/// <summary>
		/// Colour channels are stored natively as floats, so a value set here can read back with
		/// reduced precision; alpha lives separately in BackgroundOpacity.
		/// </summary>
		public vec3d_t BackgroundColor {
			get {
				if (!TryEnterInUseRegion()) return default;

				vec3d_t bgColor;
				try {
					bgColor = new vec3d_t(this_->Background.r, this_->Background.g, this_->Background.b);
				}
				finally {
					ExitInUseRegion();
				}

				return bgColor;
			}

			set {
				if (!TryEnterInUseRegion()) return;

				try {
					this_->Background.r = (float)value.x;
					this_->Background.g = (float)value.y;
					this_->Background.b = (float)value.z;
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		public double BackgroundOpacity {
			get {
				if (!TryEnterInUseRegion()) return default;

				try {
					return this_->Background.a;
				}
				finally {
					ExitInUseRegion();
				}
			}

			set {
				if (!TryEnterInUseRegion()) return;

				try {
					this_->Background.a = (float)value;
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		public mat4d_t ScaleProj {
			get {
				if (!TryEnterInUseRegion()) return new mat4d_t();

				try {
					return this_->ScaleProj;
				}
				finally {
					ExitInUseRegion();
				}
			}

			set {
				if (!TryEnterInUseRegion()) return;

				try {
					this_->ScaleProj = value;
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		public mat4d_t PixelProj {
			get {
				if (!TryEnterInUseRegion()) return new mat4d_t();

				try {
					return this_->PIXEL_PROJ;
				}
				finally {
					ExitInUseRegion();
				}
			}

			set {
				if (!TryEnterInUseRegion()) return;

				try {
					this_->PIXEL_PROJ = value;
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		/// <summary>
		/// Reads and writes the view matrix through the pointer that the native GetView returns, so
		/// a write changes the engine's view in place.
		/// </summary>
		public mat4d_t SketchView {
			get {
				if (!TryEnterInUseRegion()) return new mat4d_t();

				try {
					return *disp_engine_t.GetView(this_);
				}
				finally {
					ExitInUseRegion();
				}
			}

			set {
				if (!TryEnterInUseRegion()) return;

				try {
					*disp_engine_t.GetView(this_) = value;
				}
				finally {
					ExitInUseRegion();
				}
			}
		}
		
		public mat4d_t Model {
			get {
				if (!TryEnterInUseRegion()) return new mat4d_t();

				try {
					return this_->MODEL;
				}
				finally {
					ExitInUseRegion();
				}
			}

			set {
				if (!TryEnterInUseRegion()) return;

				try {
					this_->MODEL = value;
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		/// <summary>
		/// The native period is taken as milliseconds; Convert.ToInt32 throws OverflowException if
		/// the value is outside the int range.
		/// </summary>
		public TimeSpan RefreshingPeriod {
			get {
				if (!TryEnterInUseRegion()) return TimeSpan.Zero;

				try {
					return new TimeSpan(0, 0, 0, 0, Convert.ToInt32(disp_engine_t.GetRoutinePeriod(this_)));
				}
				finally {
					ExitInUseRegion();
				}
			}
			set {
				if (!TryEnterInUseRegion()) return;

				try {
					// Convert.ToInt64 rounds to the nearest integer with ties to even, so 16.5 ms
					// is stored as 16 and 17.5 ms as 18.
					var refreshingPeriod = Convert.ToInt64(value.TotalMilliseconds);
					disp_engine_t.SetRoutinePeriod(this_, refreshingPeriod);
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		public TimeSpan IdleBackoffHeartbeat {
			set {
				if (!TryEnterInUseRegion()) return;

				try {
					disp_engine_t.SetIdleBackoffHeartbeatMs(this_, Convert.ToInt32(value.TotalMilliseconds));
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		public bool SuppressHoverPickWhileDragging {
			set {
				if (!TryEnterInUseRegion()) return;

				try {
					disp_engine_t.SetSuppressHoverPickWhileDragging(this_, value ? 1 : 0);
				}
				finally {
					ExitInUseRegion();
				}
			}
		}
		#endregion member


		#region method
		/// <summary>
		/// The callback delegates are kept in fields so they stay reachable for as long as the
		/// engine exists; native code calls them through the pointers made in the constructor.
		/// </summary>
		readonly BindCallback feed_bind = null;
		readonly expand_to_box3d_func_t unframedbox_transform = null;
		readonly SnapshotCallback recved_framedata = null;

		/// <summary>
		/// Called by the native engine while it renders; it forwards each bind to the Displayee,
		/// and does nothing when Displayee is null.
		/// </summary>
		void Feed_bind(void* this_, bind_t* bind) {
			EnterInUseRegionInThreadContext();

			try {
				Displayee?.Display(new Bind(bind));
			}
			finally {
				ExitInUseRegionInThreadContext();
			}
		}

		/// <summary>
		/// Copies the native box, lets the Displayee expand it, then writes it back; with no
		/// Displayee the unchanged copy is written back.
		/// </summary>
		void Unframedbox_transform(void* this_, box3d_t* box3d) {
			EnterInUseRegionInThreadContext();

			try {
				var unframedbox = new box3d_t(*box3d);
				Displayee?.ExpandToBox3d(ref unframedbox);
				*box3d = new box3d_t(unframedbox);
			}
			finally {
				ExitInUseRegionInThreadContext();
			}
		}

		void Recved_framedata(Surface* f, void* extern_appdata) {
			EnterInUseRegionInThreadContext();

			try {
				// Copies the event to a local so that a handler removed between the null check and
				// the call cannot turn it into a null call. An early return still runs the
				// finally, so the count stays balanced.
				var handler = FrameReady;
				if (handler == null || f == null) return;

				handler(f->Data, f->Width, f->Height,
					FramePins.Create(f, pinScratch));
			}
			finally {
				ExitInUseRegionInThreadContext();
			}
		}

		/// <summary>
		/// One instance per engine, passed to every FramePins.Create call for this engine's frames.
		/// </summary>
		readonly FramePinScratchField pinScratch = new();

		/// <summary>
		/// Leaves this_ null and registers nothing.
		/// </summary>
		DispEngine() {}
		public DispEngine(IDisplayee displayee) {
			feed_bind = Feed_bind;
			unframedbox_transform = Unframedbox_transform;
			recved_framedata = Recved_framedata;
			// Only the bind, box-expansion and frame-received callbacks are given; the remaining
			// slots are passed as null.
			this_        = disp_engine_t.CreateEngine(feed_bind, null, unframedbox_transform, null, recved_framedata, null);

			allEngines[(nint)this_] = this;

			Displayee = displayee;
		}

		public void Start(int panelWidth, int panelHeight) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.Start(this_, panelWidth, panelHeight);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void Terminate() {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.Terminate(this_);
			} finally {
				ExitInUseRegion();
			}
		}

		void Use_pixel_projection(bool con) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.UsePixelProjection(this_, con ? 1 : 0);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void Translate(double delta_x, double delta_y) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.TranslateView(this_, delta_x, delta_y);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void Rotate(double delta_x, double delta_y) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.RotateView(this_, delta_x, delta_y);
			}
			finally {
				ExitInUseRegion();
			}
		}

		
		/// <summary>
		/// The pinch amount is the change in distance between the two points. When it exceeds 1
		/// unit either way, it zooms with a wheel delta of pinchDelta × 10 truncated to int at
		/// ratio 0.001; for example, points that go from 100 to 104 apart give pinchDelta 4 and
		/// deltaY 40. Otherwise it rotates by point A's movement alone.
		/// </summary>
		public void RotateAndScaleByTouchPad(vec2d_t prePosA, vec2d_t curPosA, vec2d_t prePosB, vec2d_t curPosB) {
			
			var pinchDelta = (curPosB - curPosA).Length - (prePosB - prePosA).Length;

			if (Math.Abs(pinchDelta) > 1) {
				
				MouseWheelTransform(0, (int)(pinchDelta * 10), 0.001);
			}
			else {
				
				var delta = curPosA - prePosA;
				Rotate(delta.X, delta.Y);
			}
		}

		public void RotateWithoutHeightAdjustment(double delta_x, double delta_y) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.RotateViewWithoutHeightAdjustment(this_, delta_x, delta_y);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void SetViewToHomeView() {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.SetViewToHomeView(this_);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void SetViewToFrontView() {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.SetViewToFrontView(this_);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void SetViewToRightView() {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.SetViewToSideView(this_);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void SetViewToTopView() {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.SetViewToTopView(this_);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void SetViewToIsometricView() {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.SetViewToIsometricView(this_);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void TurnBackView() {
			
			// Multiplies the current view by a half-turn about the Z axis, so calling it twice
			// gives back the first view.
			SketchView = SketchView * new mat4d_t(new AxisAngle4d(new vec3d_t(0, 0, 1), Math.PI));
		}

		public bool IsVisible {
			get {
				if (!TryEnterInUseRegion()) return false;

				try {
					return this_->PanelState.is_visible != 0;
				}
				finally {
					ExitInUseRegion();
				}
			}

			set {
				if (!TryEnterInUseRegion()) return;

				try {
					// Visibility is changed through the native Show and Hide calls, while the
					// getter reads the native panel state flag.
					if (value)
						disp_engine_t.Show(this_);
					else
						disp_engine_t.Hide(this_);
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		public void Resize(int w, int h) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.Resize(this_, w, h);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public int CursorX {
			get {
				if (!TryEnterInUseRegion()) return 0;

				try {
					return this_->PanelState.cursor_x;
				}
				finally {
					ExitInUseRegion();
				}
			}

			set {
				if (!TryEnterInUseRegion()) return;

				try {
					this_->PanelState.cursor_x = value;
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		public int CursorY {
			get {
				if (!TryEnterInUseRegion()) return 0;

				try {
					return this_->PanelState.cursor_y;
				}
				finally {
					ExitInUseRegion();
				}
			}

			set {
				if (!TryEnterInUseRegion()) return;

				try {
					this_->PanelState.cursor_y = value;
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		public int PreCursorX {
			get {
				if (!TryEnterInUseRegion()) return 0;

				try {
					return this_->PanelState.cursor_pre_x;
				}
				finally {
					ExitInUseRegion();
				}
			}

			set {
				if (!TryEnterInUseRegion()) return;

				try {
					this_->PanelState.cursor_pre_x = value;
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		public int PreCursorY {
			get {
				if (!TryEnterInUseRegion()) return 0;

				try {
					return this_->PanelState.cursor_pre_y;
				}
				finally {
					ExitInUseRegion();
				}
			}

			set {
				if (!TryEnterInUseRegion()) return;

				try {
					this_->PanelState.cursor_pre_y = value;
				}
				finally {
					ExitInUseRegion();
				}
			}
		}

		
		/// <summary>
		/// Current minus previous cursor X; for example, a cursor at 120 with a previous position
		/// of 100 gives 20.
		/// </summary>
		public int CursorOffsetX => CursorX - PreCursorX;

		
		public int CursorOffsetY => CursorY - PreCursorY;

		public void KeyDown(string key) {
			// Null keys are dropped before any lock is taken, so they never reach the native
			// engine.
			if (key == null) return;

			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.KeyPress(this_, key);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void KeyUp(string key) {
			if (key == null) return;

			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.KeyRelease(this_, key);
			}
			finally {
				ExitInUseRegion();
			}
		}

		

		public void MouseButtonDown(long button) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.MousePress(this_, button);
			}
			finally {
				ExitInUseRegion();
			}
		}

		

		public void MouseButtonUp(long button) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.MouseRelease(this_, button);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public bool IsKeyPressed(string key) {
			if (key == null) return false;

			if (!TryEnterInUseRegion()) return false;

			try {
				return this_->PanelState.IsKeyPressed(key);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public bool IsMouseButtonPressed(long mouseButton) {
			if (!TryEnterInUseRegion()) return false;

			try {
				return this_->PanelState.IsMouseButtonPressed(mouseButton);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void MouseDragTransform(int x, int y, mouse_button_table__transform_view_by_mouse_drag_t mouse_button_table) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.TransformViewByMouseDrag(this_, x, y, ref mouse_button_table);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void MouseMove(int x, int y) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.MouseMove(this_, x, y);
			}
			finally {
				ExitInUseRegion();
			}
		}

		
		
		public void MouseLeave() {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.MouseLeave(this_);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void MouseWheelTransform(int deltaX, int deltaY, double zooming_ratio = 0.2) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.TransformViewByMouseWheelMoving(this_, deltaX, deltaY, zooming_ratio);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void MouseWheel(int deltaX, int deltaY) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.MouseWheelMove(this_, deltaX, deltaY);
			}
			finally {
				ExitInUseRegion();
			}
		}

		public void KeyDownTransform(string key, key_table__transform_view_by_key_pressing_t table) {
			if (!TryEnterInUseRegion()) return;

			try {
				disp_engine_t.TransformViewByKeyPressing(this_, key, ref table);
			}
			finally {
				ExitInUseRegion();
			}
		}

		
		
		
		
		
		
		/// <summary>
		/// touchPositions holds the last position of each finger; touchDeltas holds each finger's
		/// movement at its latest move and is filled only by TouchMove.
		/// </summary>
		private readonly Dictionary<int, Vec2i> touchPositions = new();
		private readonly Dictionary<int, Vec2i> touchDeltas     = new();
		public void TouchDown(int touchId, int x, int y) {
			var pos = new Vec2i(x, y);
			touchPositions[touchId] = pos;

			// Only the first finger down acts as a mouse: the cursor is moved there and button 0
			// is pressed; later fingers only add entries.
			if (touchPositions.Count == 1) {
				MouseMove(pos.x, pos.y);
				MouseButtonDown(0); 
			}
		}

		public void TouchMove(int touchId, int x, int y) {
			var newPos = new Vec2i(x, y);
			// Moves from an id that never went down are ignored.
			if (touchPositions.TryGetValue(touchId, out var oldPos)) {
				touchPositions[touchId] = newPos;
				touchDeltas[touchId]    = newPos - oldPos;

				if (touchPositions.Count == 1) {
					
					MouseMove(newPos.x, newPos.y);
					// One finger drives the drag transform, with button 0 mapped as the left
					// button and 2 as the right.
					MouseDragTransform(newPos.x, newPos.y,
						new mouse_button_table__transform_view_by_mouse_drag_t {
							LEFT_BUTTON = 0,
							RIGHT_BUTTON = 2
						});
				}
				else if (touchPositions.Count == 2) {
					
					var twoFingers = touchPositions.Take(2).ToList();
					int id1        = twoFingers[0].Key;
					int id2        = twoFingers[1].Key;
					var pos1       = twoFingers[0].Value;
					var pos2       = twoFingers[1].Value;

					vec2d_t prePos1 = new vec2d_t(pos1.x, pos1.y);
					vec2d_t prePos2 = new vec2d_t(pos2.x, pos2.y);
					// A finger's previous position is its current one minus its last delta; a
					// finger that has not moved since going down has no delta, so its previous and
					// current positions are equal.
					if (touchDeltas.TryGetValue(id1, out var rawDelta1))
						prePos1 = new vec2d_t(pos1 - rawDelta1);
					if (touchDeltas.TryGetValue(id2, out var rawDelta2))
						prePos2 = new vec2d_t(pos2 - rawDelta2);

					// The second finger is passed as the primary point, so in the rotate case the
					// view turns by the second finger's movement.
					RotateAndScaleByTouchPad(prePos2, new vec2d_t(pos2.x, pos2.y),
						prePos1, new vec2d_t(pos1.x, pos1.y));
				}
				else if (touchPositions.Count >= 3) {
					
					// With three or more fingers only the moving finger's own step is used, as a
					// wheel delta at ratio 0.01.
					int dx                = newPos.x - oldPos.x;
					int dy                = newPos.y - oldPos.y;
					const double zoomRatio = 0.01;
					MouseWheelTransform(dx, dy, zoomRatio);
				}
				touchPositions[touchId] = newPos;
			}
		}

		public void TouchUp(int touchId) {
			touchPositions.Remove(touchId);
			touchDeltas.Remove(touchId);

			// The button is released only when the last finger lifts.
			if (touchPositions.Count == 0) {
				MouseButtonUp(0); 
			}
			else if (touchPositions.Count == 1) {
				// When one finger remains, the cursor jumps to it so the next single-finger drag
				// continues from that finger's position.
				var lastTouchPos = touchPositions.First().Value;
				MouseMove(lastTouchPos.x, lastTouchPos.y);
			}
		}
		#endregion


		#region IGetDispEngine
		public DispEngine GetDispEngine() => this;
		#endregion


		#region is_disposed
		public bool IsDisposed { get; private set; } = false;

		/// <summary>
		/// Returns false once disposed; otherwise holds the dispose read lock so Dispose cannot
		/// free the native engine mid-call. lockCount is per engine and per thread, so nested calls
		/// on the same engine and thread only bump the count and take the lock once.
		/// </summary>
		bool TryEnterInUseRegion() {
			// A cheap check before locking; the outer call on a thread takes the lock, and nested
			// calls only bump the count.
			if (IsDisposed) return false;

			if (lockCount.Value > 0) {
				lockCount.Value++;
				return true;
			}

			disposeLock.EnterReadLock();
			// Checked again under the lock because Dispose may have finished between the first
			// check and EnterReadLock.
			if (IsDisposed) {
				disposeLock.ExitReadLock();
				return false;
			}

			lockCount.Value = 1;
			return true;
		}

		void ExitInUseRegion() {
			// Must pair with a successful TryEnterInUseRegion; the read lock is released only when
			// the outermost call on this thread leaves.
			if (--lockCount.Value == 0)
				disposeLock.ExitReadLock();
		}

		/// <summary>
		/// Native callbacks run inside a native call that already holds the read lock on this
		/// thread, so they only raise this engine's per-thread count instead of taking the lock again.
		/// </summary>
		internal void EnterInUseRegionInThreadContext() => lockCount.Value++;

		/// <summary>
		/// Must pair with EnterInUseRegionInThreadContext; it never touches the lock, because the
		/// native call that invoked the callback still holds it.
		/// </summary>
		internal void ExitInUseRegionInThreadContext() => lockCount.Value--;

		#endregion

		#region dispose
		protected virtual void Dispose(bool disposing) {
			if (!IsDisposed) {
				// The write lock waits until every thread has left its in-use region; IsDisposed
				// is then checked again so that only one caller frees the native engine. The
				// disposing flag does not change what is done.
				disposeLock.EnterWriteLock();
				try {
					if (!IsDisposed) {
						IsDisposed = true;
						allEngines.TryRemove((nint)this_, out _);
						disp_engine_t.DeleteEngine(this_);
						// Cleared after deletion, so no later read sees the freed pointer.
						this_ = null;
					}
				} finally {
					disposeLock.ExitWriteLock();
				}
			}
		}

		~DispEngine() {
			Dispose(disposing: false);
		}

		public void Dispose() {
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
		#endregion dispose


		#region snapshot
		internal void Snapshot(SnapshotCallback cb, void* userData) {
			if (!TryEnterInUseRegion()) return;

			// The previous flag is saved and restored, so a nested snapshot on the same thread
			// does not clear the outer one's flag early.
			var prev = isSnapshotFrame;
			try {
				isSnapshotFrame = true;
				disp_engine_t.Snapshot(this_, cb, userData);
			}
			finally {
				isSnapshotFrame = prev;
				ExitInUseRegion();
			}
		}

		
		
		public void Snapshot(string filePath) {
			// Copies Width × Height × 4 bytes from the frame, for example 1,228,800 bytes for 640
			// × 480, and writes them to the file as a BMP.
			void CaptureToFile(Surface* frame, void* userData) =>
				WriteBmp(filePath,
				         new Span<byte>(frame->Data, frame->Width * frame->Height * 4).ToArray(),
				         frame->Width, frame->Height);
			Snapshot(CaptureToFile, null);
		}

		internal void Snapshot(SnapshotCallback cb, void* userData, int panelWidth, int panelHeight) {
			if (!TryEnterInUseRegion()) return;

			var prev = isSnapshotFrame;
			try {
				isSnapshotFrame = true;
				disp_engine_t.SnapshotWithPanelSize(this_, cb, userData, panelWidth, panelHeight);
			}
			finally {
				isSnapshotFrame = prev;
				ExitInUseRegion();
			}
		}

		
		
		public void Snapshot(string filePath, int panelWidth, int panelHeight) {
			void CaptureToFile(Surface* frame, void* userData) =>
				WriteBmp(filePath,
				         new Span<byte>(frame->Data, frame->Width * frame->Height * 4).ToArray(),
				         frame->Width, frame->Height);
			Snapshot(CaptureToFile, null, panelWidth, panelHeight);
		}

		
		
		
		/// <summary>
		/// Writes a 54-byte header: a 14-byte file header and a 40-byte info header with 1 plane,
		/// 32 bits per pixel, no compression, the image size and four zero fields. For a 2 × 2
		/// image the stride is 8 and the file size is 54 + 16 = 70 bytes.
		/// </summary>
		static void WriteBmp(string filePath, byte[] rgbaData, int width, int height) {
			
			
			int bytesPerPixel = 4; 
			int stride        = width * bytesPerPixel;
			int fileSize      = 54 + stride * height;
			using var fs     = new FileStream(filePath, FileMode.Create);
			using var writer = new BinaryWriter(fs);
			writer.Write((byte)'B'); writer.Write((byte)'M');
			writer.Write(fileSize);
			writer.Write(0);
			writer.Write(54);
			writer.Write(40);
			writer.Write(width);
			// A positive height marks rows as stored bottom-up, which is why the loop below writes
			// the last source row first.
			writer.Write(height);
			writer.Write((short)1);
			writer.Write((short)32);
			writer.Write(0);
			writer.Write(stride * height);
			writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
			for (int i = height - 1; i >= 0; i--) {
				int offset = i * stride;
				// Pixel bytes are written in the order the frame gives them, with no channel
				// swapping.
				writer.Write(rgbaData, offset, stride);
			}
		}
		#endregion
		#endregion method
	}
}
