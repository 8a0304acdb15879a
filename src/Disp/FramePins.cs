/*
 * Turns one native frame into a managed snapshot. Create reads the frame header and its pin array
 * into PinRecord values, then compares them with the pins kept in the scratch object to set
 * PinsChanged. PinRecord equality covers all six stored fields, which is what that comparison
 * relies on, and its flag properties derive visibility. FramePins exposes the pins as a list, as a
 * name lookup built on first use, and as the visible subset.
 */
using Resources.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hi.Disp
{
    public readonly struct PinRecord: IEquatable<PinRecord>
    {
        public string   Name    {get; init;}
        public double      X{get; init;}
        public double      Y    {get; init;}
        public double  Depth{get; init;}
        public int  PickID{get; init;}
        public PinFlags    Flags{get; init;}

        public PinRecord(string Name,double X,double Y,double Depth,int PickID,PinFlags Flags)
        {
            this.Name = Name;
            this.X = X;
            this.Y = Y;
            this.Depth = Depth;
            this.PickID = PickID;
            this.Flags = Flags;
        }
        
        public bool OnCanvas   => (this.Flags&PinFlags.OnCanvas)!=0;
        public bool  Occluded   => (this.Flags&PinFlags.Occluded)!=0;
        public bool AlwaysOnTop => (this.Flags&PinFlags.AlwaysOnTop)!=0;
        /// <summary>
        /// Visibility needs OnCanvas set and Occluded clear; AlwaysOnTop plays no part in it.
        /// </summary>
        public bool IsVisible   => this.OnCanvas&&!this.Occluded;

        public override string ToString()
        {
            var b=new System.Text.StringBuilder();

            b.Append(StringResources.GetString219());
            b.Append(StringResources.GetString220());
            // PrintMembers always returns true, so a space always comes before the closing brace.
            if(this.PrintMembers(b))
            {
                b.Append(' ');
            }
            b.Append('}');

            return b.ToString();
        }
        private bool PrintMembers(System.Text.StringBuilder a)
        {
            a.Append(StringResources.GetString221());
            a.Append(this.Name);
            a.Append(StringResources.GetString222());
            a.Append(this.X.ToString());
            a.Append(StringResources.GetString223());
            a.Append(this.Y.ToString());
            a.Append(StringResources.GetString224());
            a.Append(this.Depth.ToString());
            a.Append(StringResources.GetString225());
            a.Append(this.PickID.ToString());
            a.Append(StringResources.GetString226());
            a.Append(this.Flags.ToString());
            a.Append(StringResources.GetString227());
            a.Append(this.OnCanvas.ToString());
            a.Append(StringResources.GetString228());
            a.Append(this.Occluded.ToString());
            a.Append(StringResources.GetString229());
            a.Append(this.AlwaysOnTop.ToString());
            a.Append(StringResources.GetString230());
            a.Append(this.IsVisible.ToString());

            return true;
        }
        public static bool operator!=(PinRecord left,PinRecord right)
        {
            return !(left==right);
        }
        public static bool operator==(PinRecord left,PinRecord right)
        {
            return left.Equals(right);
        }
        public override int GetHashCode()
        {
            // Folds the six fields in declaration order with the multiplier -1521134295; in the
            // default unchecked context the products wrap on overflow instead of throwing.
            int hashCode = EqualityComparer<string>.Default.GetHashCode(this.Name);
            hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.X);
            hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.Y);
            hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.Depth);
            hashCode = hashCode * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.PickID);
            hashCode = hashCode * -1521134295 + EqualityComparer<PinFlags>.Default.GetHashCode(this.Flags);
            return hashCode;
        }
        public override bool Equals(object? obj)
        {
            return obj is PinRecord other && this.Equals(other);
        }
        public bool Equals(PinRecord other)
        {
            // Doubles compare through EqualityComparer<double>, so NaN equals NaN here, unlike the
            // == operator on doubles, and 0.0 equals -0.0.
            return (EqualityComparer<string>.Default.Equals(this.Name,other.Name)&&EqualityComparer<double>.Default.Equals(this.X,other.X)&&EqualityComparer<double>.Default.Equals(this.Y,other.Y)&&EqualityComparer<double>.Default.Equals(this.Depth,other.Depth)&&EqualityComparer<int>.Default.Equals(this.PickID,other.PickID)&&EqualityComparer<PinFlags>.Default.Equals(this.Flags,other.Flags));
        }
        public void Deconstruct(out string Name,out double X,out double Y,out double Depth,out int PickID,out PinFlags Flags)
        {
            Name=this.Name;
            X=this.X;
            Y=this.Y;
            Depth=this.Depth;
            PickID=this.PickID;
            Flags=this.Flags;
        }
    }

    public sealed class FramePins
    {
        /// <summary>
        /// Null until ByName is first read.
        /// </summary>
        private Dictionary<string,PinRecord> _byName;

        public long FrameSerial {get;}
        public bool PixelsChanged {get;}
        public bool PinsChanged {get;}
        public int Width {get;}
        public int Height {get;}
        public double ProjDepth {get;}
        public IReadOnlyList<PinRecord> Pins {get;}
        public IReadOnlyDictionary<string,PinRecord> ByName
        {
            get
            {
                if(this._byName==null)
                {
                    var dictionary=new Dictionary<string,PinRecord>(this.Pins.Count);
                    foreach(var pin in this.Pins)
                    {
                        // When names repeat, the later pin in Pins wins, because the indexer
                        // overwrites instead of throwing.
                        dictionary[pin.Name] = pin;
                    }
                    this._byName=dictionary;
                }
                return this._byName;
            }
        }
        /// <summary>
        /// Lazy: each enumeration filters Pins again.
        /// </summary>
        public IEnumerable<PinRecord> Visible=>this.Pins.Where(a=>a.IsVisible);

        public static FramePins Empty=>FramePins.EmptyVal;
        /// <summary>
        /// The shared empty frame has serial 0, no pins, PixelsChanged true and PinsChanged false.
        /// </summary>
        private static readonly FramePins EmptyVal=new FramePins(0,true,false,0,0,0,Array.Empty<PinRecord>());

        internal FramePins(long FrameSerial,bool PixelsChanged,bool PinsChanged,int Width,int Height,double ProjDepth,IReadOnlyList<PinRecord> Pins)
        {
            this.FrameSerial=FrameSerial;
            this.PixelsChanged=PixelsChanged;
            this.PinsChanged=PinsChanged;
            this.Width=Width;
            this.Height=Height;
            this.ProjDepth=ProjDepth;
            this.Pins=Pins;
        }

        /// <summary>
        /// Reads one native frame: Info.Id is the serial, Info.Weight the projection depth, a
        /// nonzero Info.Width and Info.Height the area whose pixels changed, and Info.Tag the number
        /// of pins that Owner points at, each with its pick id in Count. Names are decoded through
        /// the scratch's cache, and PinsChanged tells the pins from those of the scratch's last
        /// frame.
        /// </summary>
        internal static unsafe FramePins Create(Conversions.Surface* f,FramePinScratchField scratch)
        {
            // A null Owner gives no pins, whatever Info.Tag says.
            var pins=new PinRecord[f->Owner==null?0:f->Info.Tag];
            for(var i=0;i<pins.Length;i++)
            {
                var pin=f->Owner+i;
                // Pin i's name is cached under id i, so a name is decoded again only when the
                // bytes at that position change.
                pins[i]=new PinRecord(scratch.Names.GetCachedString(i,&pin->Buffer.Value),pin->PivotX,pin->PivotY,pin->PivotZ,pin->Count,(PinFlags)pin->Flags);
            }
            // Element-by-element comparison through PinRecord equality, so a change in any field,
            // in the count or in the order marks the pins as changed; two frames with the same two
            // pins swapped give true.
            var pinsChanged=!pins.AsSpan().SequenceEqual(scratch.LastPins);
            // This frame's array becomes the baseline for the next Create with the same scratch,
            // so one scratch should follow one sequence of frames.
            scratch.LastPins=pins;
            // Width and Height come from the surface itself, not from the changed area in Info.
            return new FramePins((long)f->Info.Id,f->Info.Width>0&&f->Info.Height>0,pinsChanged,f->Width,f->Height,f->Info.Weight,pins);
        }
    }
}
