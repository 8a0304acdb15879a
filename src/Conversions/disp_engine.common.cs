/*
 * Declares P/Invoke bindings into core.dll for a native display engine, together with
 * sequential-layout structs that mirror native memory field for field. CreateEngine returns a
 * disp_engine_t pointer that every disp_engine__ binding takes as its first argument, and
 * DeleteEngine releases it; the two disp__ logo calls take no engine. Pixel data reaches managed
 * code through Surface pointers passed to SnapshotCallback, where Owner points at a ViewState and
 * Info embeds Metrics. Field order and types here define byte offsets, so any change must match
 * the native declarations exactly.
 */
using System;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security;

namespace Conversions
{
    /// <summary>
    /// Marshalled as a function pointer, so if native code keeps it after the registering call
    /// returns, the caller must keep this delegate object reachable, because the pointer alone does
    /// not root it; ctx is an opaque pointer this binding never interprets.
    /// </summary>
    internal unsafe delegate void SnapshotCallback(Surface* surface, void* ctx);

    /// <summary>
    /// Context comes first here but last in SnapshotCallback, so each delegate's argument order
    /// must follow its own native typedef.
    /// </summary>
    internal unsafe delegate void BindCallback(void* ctx, Hi.Native.bind_t* b);

    /// <summary>
    /// Laid out sequentially so reads through a disp_engine_t pointer land on the same offsets as
    /// native code; on a 64-bit process the six pointer-sized fields take offsets 0 through 40, and
    /// PanelState starts at 48.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct disp_engine_t
    {
        /// <summary>
        /// nint and void* are both pointer-sized, 8 bytes on 64-bit and 4 on 32-bit, so every later
        /// offset differs between the two.
        /// </summary>
        internal nint Panel;
        internal void* PanelData;

        internal nint PanelLength;
        internal void* PanelCache;

        internal nint PanelIndex;
        internal void* PanelOwner;

        internal Hi.Native.panel_state_t PanelState;
        internal ViewOffset Offset;

        internal Hi.Geom.mat4d_t HomeView;
        internal Hi.Geom.mat4d_t FrontView;

        internal Hi.Geom.mat4d_t SideView;
        internal Hi.Geom.mat4d_t TopView;

        internal Hi.Geom.mat4d_t IsometricView;

        internal BackgroundRgba Background;
        internal Hi.Geom.mat4d_t ScaleProj;
        internal Hi.Geom.mat4d_t PIXEL_PROJ;
        internal Hi.Geom.mat4d_t MODEL;

        /// <summary>
        /// Only f is required; g and h default to null delegates, which marshal as null function
        /// pointers, and each ctx_for_ argument defaults to a null pointer. The returned pointer is
        /// the handle the other disp_engine__ bindings expect.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__new")]
        internal static extern unsafe disp_engine_t* CreateEngine(
            BindCallback f,

            void* ctx_for_f = default,

            Hi.Native.expand_to_box3d_func_t g = null,

            void* ctx_for_g = default,

            SnapshotCallback h = null,

            void* ctx_for_h = default
        );

        /// <summary>
        /// Takes the pointer returned by CreateEngine; nothing in this struct nulls or tracks that
        /// pointer afterwards, so the caller is responsible for not reusing it.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__delete")]
        internal static extern unsafe void DeleteEngine(disp_engine_t* disp_engine_p);

        [DllImport("core.dll", EntryPoint = "disp_engine__snapshot")]
        internal static extern unsafe void Snapshot(
            disp_engine_t* disp_engine_p,

            SnapshotCallback do_redraw,
            void* ctx
        );

        /// <summary>
        /// Same as Snapshot, but it also passes an explicit width and height as two ints.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__snapshot_with_panel_size")]
        internal static extern unsafe void SnapshotWithPanelSize(

            disp_engine_t* disp_engine_p,

            SnapshotCallback do_redraw,
            void* ctx,

            int panel_size_width,
            int panel_size_height
        );

        /// <summary>
        /// Start and Resize both take the panel size as separate width and height ints, in that
        /// order.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__start")]
        internal static extern unsafe void Start(
            disp_engine_t* disp_engine_p,

            int panel_size_width,
            int panel_size_height
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__terminate")]
        internal static extern unsafe void Terminate(
            disp_engine_t* disp_engine_p
        );

        /// <summary>
        /// Flags are passed as a plain int rather than a marshalled bool, here and in the other int
        /// b parameters, so the caller supplies the integer value directly.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__enable_anime")]
        internal static extern unsafe void EnableAnime(
            disp_engine_t* disp_engine_p, int b
        );

        /// <summary>
        /// Returns a raw pointer to a mat4d_t; this binding neither copies nor frees the matrix, so
        /// reads go straight to whatever memory the pointer addresses.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__get_view")]
        internal static extern unsafe Hi.Geom.mat4d_t* GetView(disp_engine_t* disp_engine_p);

        [DllImport("core.dll", EntryPoint = "disp_engine__translate_view")]
        internal static extern unsafe void TranslateView(
            disp_engine_t* disp_engine_p,

            double aspect_ratio_of_panel,
            double y_of_panel_coord
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__rotate_view")]
        internal static extern unsafe void RotateView(
            disp_engine_t* disp_engine_p,

            double theta_0, double theta_1
        );

        /// <summary>
        /// Takes the same parameters as RotateView; only the native entry point differs.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__rotate_view_without_height_adjustment")]
        internal static extern unsafe void RotateViewWithoutHeightAdjustment(
            disp_engine_t* disp_engine_p,
            double theta_0, double theta_1
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__set_view_to_home_view")]
        internal static extern unsafe void SetViewToHomeView(
            disp_engine_t* disp_engine_p
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__set_view_to_front_view")]
        internal static extern unsafe void SetViewToFrontView(
            disp_engine_t* disp_engine_p
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__set_view_to_side_view")]
        internal static extern unsafe void SetViewToSideView(
            disp_engine_t* disp_engine_p
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__set_view_to_top_view")]
        internal static extern unsafe void SetViewToTopView(
            disp_engine_t* disp_engine_p
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__set_view_to_isometric_view")]
        internal static extern unsafe void SetViewToIsometricView(
            disp_engine_t* disp_engine_p
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__show")]
        internal static extern unsafe void Show(disp_engine_t* disp_engine_p);

        [DllImport("core.dll", EntryPoint = "disp_engine__hide")]
        internal static extern unsafe void Hide(disp_engine_t* disp_engine_p);

        [DllImport("core.dll", EntryPoint = "disp_engine__resize")]
        internal static extern unsafe void Resize(
            disp_engine_t* disp_engine_p,
            int panel_size_width,
            int panel_size_height
        );

        /// <summary>
        /// LPStr marshals the key as a null-terminated narrow string (the ANSI code page on
        /// Windows, UTF-8 elsewhere), and KeyRelease and TransformViewByKeyPressing marshal their
        /// keys the same way.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__key_press")]
        internal static extern unsafe void KeyPress(
            disp_engine_t* disp_engine_p,
            [MarshalAs(UnmanagedType.LPStr)] string key
        );

        /// <summary>
        /// The table is passed by ref, so native code receives its address, and any writes it makes
        /// are visible in the caller's variable after the call.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__transform_view_by_key_pressing")]
        internal static extern unsafe void TransformViewByKeyPressing(

            disp_engine_t* disp_engine_p,
            [MarshalAs(UnmanagedType.LPStr)] string key,

            ref Hi.Native.key_table__transform_view_by_key_pressing_t key_table__transform_view_by_key_pressing
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__key_release")]
        internal static extern unsafe void KeyRelease(
            disp_engine_t* disp_engine_p,
            [MarshalAs(UnmanagedType.LPStr)] string key
        );

        /// <summary>
        /// mods is a C# long, which is always 64 bits, so the native parameter must be 64-bit on
        /// every platform; MouseRelease uses the same type.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__mouse_press")]
        internal static extern unsafe void MousePress(
            disp_engine_t* disp_engine_p,
            long mods
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__mouse_release")]
        internal static extern unsafe void MouseRelease(
            disp_engine_t* disp_engine_p,
            long mods
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__mouse_move")]
        internal static extern unsafe void MouseMove(
            disp_engine_t* disp_engine_p,
            int x, int y
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__mouse_leave")]
        internal static extern unsafe void MouseLeave(
            disp_engine_t* disp_engine_p
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__transform_view_by_mouse_drag")]
        internal static extern unsafe void TransformViewByMouseDrag(
            disp_engine_t* disp_engine_p,

            int dx,
            int dy,

            ref Hi.Native.mouse_button_table__transform_view_by_mouse_drag_t mouse_button_table__transform_view_by_mouse_drag
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__mouse_wheel_move")]
        internal static extern unsafe void MouseWheelMove(
            disp_engine_t* disp_engine_p,

            int dx,
            int dy
        );

        /// <summary>
        /// Takes the same dx and dy as MouseWheelMove, plus a scale_factor double.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__transform_view_by_mouse_wheel_moving")]
        internal static extern unsafe void TransformViewByMouseWheelMoving(

            disp_engine_t* disp_engine_p,
            int dx,
            int dy,
            double scale_factor
        );

        /// <summary>
        /// The period is in milliseconds as a 64-bit long, and GetRoutinePeriod returns the same
        /// type.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__set_routine_period")]
        internal static extern unsafe void SetRoutinePeriod(
            disp_engine_t* disp_engine_p,

            long routine_period_ms
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__get_routine_period")]
        internal static extern unsafe long GetRoutinePeriod(
            disp_engine_t* disp_engine_p
        );

        /// <summary>
        /// These two take no engine pointer, so they can be called without one; the setter returns
        /// an int whose meaning this binding does not define.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp__get_enable_suppress_default_logo")]
        internal static extern int GetEnableSuppressDefaultLogo();

        [DllImport("core.dll", EntryPoint = "disp__set_enable_suppress_default_logo")]
        internal static extern int SetEnableSuppressDefaultLogo(
            int b
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__clear_cache")]
        internal static extern unsafe void ClearCache(
            disp_engine_t* disp_engine_p
        );

        /// <summary>
        /// Unlike the routine period, the heartbeat is passed as a 32-bit int.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "disp_engine__set_idle_backoff_heartbeat_ms")]
        internal static extern unsafe void SetIdleBackoffHeartbeatMs(
            disp_engine_t* disp_engine_p,
            int heartbeat_ms
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__set_suppress_hover_pick_while_dragging")]
        internal static extern unsafe void SetSuppressHoverPickWhileDragging(
            disp_engine_t* disp_engine_p,
            int b
        );

        [DllImport("core.dll", EntryPoint = "disp_engine__use_pixel_projection")]
        internal static extern unsafe void UsePixelProjection(
            disp_engine_t* disp_engine_p,
            int b
        );
    };

    /// <summary>
    /// Sequential layout puts Buffer at offsets 0 to 63, PivotX at 64, PivotY at 72, PivotZ at 80,
    /// Flags at 88 and Count at 92, for 96 bytes in all; Surface.Owner points at this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ViewState
    {
        internal const int BufferSize = 64;

        internal FixedBuffer Buffer;
        internal double PivotX;
        internal double PivotY;
        internal double PivotZ;
        internal int Flags;
        internal int Count;

        /// <summary>
        /// Size forces 64 bytes even though only one byte field is declared, and only the first
        /// byte has a name, so the rest is reached through pointer arithmetic from the address of
        /// Value. UnsafeValueType marks the struct as holding this kind of unchecked inline buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = BufferSize)]
        [UnsafeValueType]
        public struct FixedBuffer
        {
            public byte Value;
        }
    }

    /// <summary>
    /// On a 64-bit process Data is at 0, Width 8, Height 12, Owner 16 and Stride 24; four bytes of
    /// padding follow so that the 8-byte-aligned Metrics starts at 32, giving 72 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct Surface
    {
        internal byte* Data;
        internal int Width;
        internal int Height;
        internal ViewState* Owner;
        internal int Stride;
        internal Metrics Info;
    }

    /// <summary>
    /// Values are fixed explicitly at 0 to 5 over an int base, so each member is the exact 4-byte
    /// integer exchanged, and renumbering or reordering changes the meaning of stored values.
    /// </summary>
    internal enum PickMode : int
    {
        Off = 0,
        Hover = 1,
        Press = 2,
        Drag = 3,
        Release = 4,
        Done = 5,
    }

    /// <summary>
    /// Offsets are Id 0, Weight 8, X 16, Y 20, Width 24, Height 28 and Tag 32; the size rounds up
    /// from 36 to 40 so the ulong stays aligned in arrays and in Surface.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Metrics
    {
        internal ulong Id;
        internal double Weight;
        internal int X;
        internal int Y;
        internal int Width;
        internal int Height;
        internal int Tag;
    }

    /// <summary>
    /// This is four floats, 16 bytes, embedded by value in disp_engine_t ahead of the view matrices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ViewOffset
    {
        /// <summary>
        /// The declared order OffsetX, OffsetY, ScaleX, ScaleY fixes their offsets at 0, 4, 8 and
        /// 12.
        /// </summary>
        internal float OffsetX;
        internal float OffsetY;
        internal float ScaleX;
        internal float ScaleY;
    }

    /// <summary>
    /// Background colour and opacity, four floats embedded by value in disp_engine_t after the view
    /// presets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BackgroundRgba
    {
        /// <summary>
        /// The channel order r, g, b, a at offsets 0, 4, 8 and 12 must match the native struct.
        /// </summary>
        internal float r;
        internal float g;
        internal float b;
        internal float a;
    }
}
