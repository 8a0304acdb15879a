/*
 * Wraps a pointer to a native bind_t rendering state so managed drawing code can read its
 * matrices, canvas size and picking flag, set its color, picking ID and sparkle rate, and push or
 * pop color, point size, line width and pixel modes through native calls. Color, point size and
 * line width pushes have matching pop methods, while the pixel-mode pushes have none in this
 * class. The model matrix stack is a managed object held beside the pointer, not read from it.
 */
using System;
using Hi.Geom;

namespace Hi.Disp;

public unsafe class Bind(Hi.Native.bind_t* p) : IDisposable
{
    public unsafe Native.bind_t* bind = p;

    /// <summary>
    /// Only the disposing path clears the pointer, but both paths set _disposedValue, so a second
    /// call does nothing. Once bind is null, every accessor below that dereferences it can no
    /// longer be used.
    /// </summary>
    protected unsafe virtual void Dispose(bool disposing)
    {
        if (_disposedValue) return;
        
        if (disposing)
        {
            bind = null;
        }

        _disposedValue = true;
    }

    ~Bind()
    {
        Dispose(disposing: false);
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// The native color is stored as three floats, so a double written here comes back widened from
    /// float and may differ slightly in the low digits.
    /// </summary>
    public unsafe vec3d_t Rgb
    {
        get { return new vec3d_t(bind->rgb.x, bind->rgb.y, bind->rgb.z); }
        set { bind->rgb = new vec3f_t((float)value.x, (float)value.y, (float)value.z);}
    }

    public unsafe int PickID
    {
        get { return bind->picking_id;}
        set { bind->picking_id = value;}
    }

    public unsafe float SparkleRate
    {
        get { return bind->sparkle_rate; }
        set { bind->sparkle_rate = value; }
    }
    
    internal unsafe mat4d_t ModelMat() { return new mat4d_t(bind->reservedMat0); }

    internal unsafe mat4d_t InvModelMat() { return new mat4d_t(bind->reservedMat1); }

    internal unsafe mat4d_t ModelViewMat() { return new mat4d_t(bind->reservedMat2); }


    internal unsafe double ModelScale() { return bind->reservedDouble0; }

    /// <summary>
    /// Created along with the object and never synchronized with the native struct in this class.
    /// </summary>
    MatStack modelMatStack = new MatStack();
    public MatStack ModelMatStack => modelMatStack;

    public unsafe mat4d_t ViewMat=> new mat4d_t(bind->view);

    public unsafe mat4d_t ScaleProjMat => new mat4d_t(bind->scaleProj);
    public unsafe mat4d_t PixelProjMat => new mat4d_t(bind->pixelProj);
    public unsafe mat4d_t ProjMat => new mat4d_t(bind->projMat);
    internal unsafe mat4d_t ViewProjMat() { return new mat4d_t(bind->vpMat); }
 
    
    public unsafe int CanvasWidth => bind->width;
    public unsafe int CanvasHeight => bind->height;
    public unsafe double PixelWidthOnModel => bind->pixel_width_on_model;
    /// <summary>
    /// The native flag is an integer, and any nonzero value reads as true.
    /// </summary>
    public unsafe bool IsPickingMode => Convert.ToBoolean(bind->is_picking_mode);
    public unsafe double Reciprocal_vs_scale => bind->reservedDouble1; 
    public unsafe MvpBoxRelation GetMvpBoxRelation(vec3d_t center, double r)
    {
        // A local copy is passed by ref to the native call, leaving the caller's argument
        // untouched.
        vec3d_t _center = new vec3d_t(center);
        return Native.bind_t.bind__getMvpBoxRelation(bind, ref _center, r);
    }

    public unsafe void PushColor()
    {
        Native.bind_t.bind__push_color(bind);
    }

    public unsafe void PushColorByRgb(vec3d_t? rgb)
    {
        // A null color still pushes, only without loading a new color, so a later PopColor stays
        // balanced.
        if (rgb != null)
        {
            var _rgb = new vec3d_t((vec3d_t)rgb);
            Native.bind_t.bind__push_load_color(bind, ref _rgb);
        }
        else
            Native.bind_t.bind__push_color(bind);
    }
    public unsafe void PushColorByRgb(double r, double g, double b)
    {
        var rgb = new vec3d_t(r, g, b);
        Native.bind_t.bind__push_load_color(bind, ref rgb);   
    }

    public void PushColorByHsl(vec3d_t hsl)
    {
        PushColorByRgb(Coloring.ColorUtil.HslToRgb(hsl));
    }

    public void PushColorByHsl(double hue, double saturation, double light)
    {
        PushColorByRgb(Coloring.ColorUtil.HslToRgb(hue, saturation, light));
    }
    public void PushColorByHslOffset(double hueOffset, double saturationOffset, double lightOffset)
    {
        PushColorByHslOffset(new vec3d_t(hueOffset, saturationOffset, lightOffset));
    }
    
    public void PushColorByHslOffset(vec3d_t hslOffset)
    {
        // The offset is applied relative to the current Rgb read from the native struct.
        PushColorByRgb(Coloring.ColorUtil.GetRgbByHslOffset(Rgb, hslOffset));
    }

    public void PushColorByRgbOffset(vec3d_t rgbOffset)
    {
        // Example: current (0.2, 0.5, 0.9) plus offset (-0.4, 0, 0) gives (-0.2, 0.5, 0.9), and
        // lifting by 0.2 gives (0, 0.7, 1.1), whose squared length 1.7 exceeds the limit, so it is
        // normalized.
        var rgb = Rgb + rgbOffset;
        // If the component chosen by MinDir is negative, it is subtracted from all three channels,
        // which shifts the color up without changing the differences between channels.
        var min = rgb.At(rgb.MinDir);
        if(min < 0) rgb -= new vec3d_t(min, min, min);
        
        // Normalizing scales the whole vector, so channel ratios are kept rather than each channel
        // being clipped. The tolerance keeps a vector already of unit length, up to rounding, from
        // being rescaled.
        if(rgb.LengthSquare > 1.0000001) rgb = rgb.GetNormalized();
            
        PushColorByRgb(rgb);
    }

    public void PushColorByRgbOffset(double rOffset, double gOffset, double bOffset)
    {
        PushColorByRgbOffset(new vec3d_t(rOffset, gOffset, bOffset));
    }

    public unsafe void PopColor()
    {
        Native.bind_t.bind__pop_color(bind);
    }

    public unsafe void PushPointSize()
    {
        Native.bind_t.bind__push_point_size(bind);
    }
    
    public unsafe void PushPointSize(float pointSize)
    {
        Native.bind_t.bind__push_load_point_size(bind, pointSize);
    }

    public void PushPointSize(double pointSize)
    {
        PushPointSize((float)pointSize);
    }

    public unsafe void PopPointSize()
    {
        Native.bind_t.bind__pop_point_size(bind);
    }

    public unsafe void PushLineWidth()
    {
        Native.bind_t.bind__push_line_width(bind);
    }
    
    public unsafe void PushLineWidth(double lineWidth)
    {
        Native.bind_t.bind__push_load_line_width(bind, (float)lineWidth);
    }

    public unsafe void PopLineWidth()
    {
        Native.bind_t.bind__pop_line_width(bind);
    }
        
    public unsafe void PushPixelMode()
    {
        Native.bind_t.bind__push_pixel_mode(bind);
    }

    public unsafe void PushNoRotationPixelMode()
    {
        Native.bind_t.bind__push_no_rotation_pixel_mode(bind);
    }

    public unsafe void PushCoveringPixelMode()
    {
        Native.bind_t.bind__push_covering_pixel_mode(bind);
    }
    
    bool _disposedValue = false;

    /// <summary>
    /// Every value except the managed stack is read through bind, so this also needs an undisposed
    /// object.
    /// </summary>
    public override string ToString() => $"{nameof(ModelMatStack)}: {ModelMatStack.Current}\n{nameof(ViewMat)}: {ViewMat}\n{nameof(ScaleProjMat)}: {ScaleProjMat}\n{nameof(PixelProjMat)}: {PixelProjMat}\n{nameof(ProjMat)}: {ProjMat}\n{nameof(ViewProjMat)}: {ViewProjMat()}\n{nameof(CanvasWidth)}: {CanvasWidth}\n{nameof(CanvasHeight)}: {CanvasHeight}\n{nameof(IsPickingMode)}: {IsPickingMode}\n";
}
