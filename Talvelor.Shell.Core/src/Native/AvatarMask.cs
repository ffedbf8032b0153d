/*
 * Describes a rectangle in double coordinates with a packed bit grid laid over it, used to test
 * whether a point falls on a set cell and to turn the set cells into a list of rectangles. A mask
 * is built only through From, which checks the spec and decodes its base64 bits. Contains and
 * Areas then read that same byte array. The remaining types are property bags and records for
 * window-targeted requests, menu items and signals.
 */
namespace Talvelor.Shell.Core.Native;
public sealed record AvatarArea(double X,double Y,double Width,double Height)
{
 /// <summary>
 /// Half-open test: the left and top edges count as inside, the right and bottom do not, so two
 /// areas sharing an edge do not both contain a point on it.
 /// </summary>
 public bool Contains(double x,double y) => x>=X&&y>=Y&&x<X+Width&&y<Y+Height;
 public bool Valid => double.IsFinite(X)&&double.IsFinite(Y)&&double.IsFinite(Width)&&double.IsFinite(Height)&&Width>0&&Height>0;
}
public sealed class AvatarMaskSpec { public double X{get;set;}public double Y{get;set;}public double Width{get;set;}public double Height{get;set;}public int Columns{get;set;}public int Rows{get;set;}public string Bits{get;set;}="";}
public sealed class AvatarMask
{
 readonly byte[] bits; AvatarMask(AvatarArea rect,int columns,int rows,byte[] bits)
 {Rect=rect;Columns=columns;Rows=rows;this.bits=bits;}
 public AvatarArea Rect{get;}public int Columns{get;}public int Rows{get;}
 public static AvatarMask? From(AvatarMaskSpec? spec) {
  if(spec==null)return null; var rect=new AvatarArea(spec.X,spec.Y,spec.Width,spec.Height);
  // The 6144-character cap is the base64 length of the largest grid: 192×192 bits is 4608 bytes,
  // which encodes to 6144 characters, so oversized input is rejected before decoding.
  if(!rect.Valid||spec.Columns is<1 or>192||spec.Rows is<1 or>192||spec.Bits.Length>6144)return null;
  byte[] bits; try{bits=Convert.FromBase64String(spec.Bits);}catch(FormatException){return null;}
  // The byte count must equal the bit count rounded up to whole bytes, e.g. 10×3 = 30 bits needs
  // (30+7)/8 = 4 bytes; spare bits in the last byte are ignored.
  if(bits.Length!=(spec.Columns*spec.Rows+7)/8)return null;
  return new AvatarMask(rect,spec.Columns,spec.Rows,bits);
 }
 /// <summary>
 /// Cells are row-major and packed least-significant bit first: cell 10 is bit 2 of byte 1.
 /// </summary>
 bool Bit(int column,int row){int i=row*Columns+column;return (bits[i>>3]&(1<<(i&7)))!=0;}
 public bool Contains(double x,double y) {
  if(!double.IsFinite(x)||!double.IsFinite(y)||!Rect.Contains(x,y))return false;
  // The clamp stops a point just below the right or bottom edge from rounding up to index Columns
  // or Rows.
  int column=Math.Min(Columns-1,(int)((x-Rect.X)/Rect.Width*Columns));
  int row=Math.Min(Rows-1,(int)((y-Rect.Y)/Rect.Height*Rows));return Bit(column,row);
 }
 // Exact cell intervals, grown by the given margin, run-merged down rows.
 public List<AvatarArea> Areas(double grow)
 {
  double width=Rect.Width/Columns,height=Rect.Height/Rows;
  var areas=new List<AvatarArea>();var open=new Dictionary<(int,int),int>();
  // The extra pass at row == Rows finds no runs, which closes and emits every rectangle still
  // open.
  for(int row=0;row<=Rows;row++)
  {
   var runs=new HashSet<(int,int)>();
   if(row<Rows)for(int column=0;column<Columns;column++)if(Bit(column,row))
    {int start=column;while(column+1<Columns&&Bit(column+1,row))column++;runs.Add((start,column+1));}
   // A run stays open only while the next row has a run with exactly the same start and end;
   // otherwise it is emitted with height row - top. ToList lets entries be removed during the
   // loop. Example: run (2,5) in rows 0 and 1 but not row 2 yields one area two cells tall.
   foreach(var ((start,end),top) in open.ToList())if(!runs.Contains((start,end)))
    {open.Remove((start,end));areas.Add(new(Rect.X+start*width-grow,Rect.Y+top*height-grow,(end-start)*width+2*grow,(row-top)*height+2*grow));}
   // TryAdd keeps the original top row for runs that continue.
   foreach(var item in runs)open.TryAdd(item,row);
  }
  return areas;
 }
}
/// <summary>
/// Each request names its target window by string.
/// </summary>
public sealed class AvatarPlaceOp{public string Window{get;set;}="";public string Display{get;set;}="";public bool ShowInScreenRecordings{get;set;}=true;}
public sealed record AvatarPlaced(IslandRect? Frame,int Dpi,string Display,double Width,double Height,double Hz);
public sealed class AvatarFrameOp{public string Window{get;set;}="";public AvatarArea? Rect{get;set;}public List<AvatarArea> Regions{get;set;}=new();}
public sealed class AvatarMaskOp{public string Window{get;set;}="";public AvatarMaskSpec? Mask{get;set;}}
public sealed class AvatarPointerOp{public string Window{get;set;}="";public bool On{get;set;}public double Reach{get;set;}}
public sealed class AvatarFocusOp{public string Window{get;set;}="";public bool On{get;set;}}
public sealed class AvatarMenuItem
{
 public string Label{get;set;}="";public string Action{get;set;}="";public string Type{get;set;}="";public bool? Enabled{get;set;}public bool Checked{get;set;}
 public bool Destructive{get;set;}public string ToolTip{get;set;}="";public List<AvatarMenuItem>? Submenu{get;set;}
}
public sealed class AvatarMenuOp{public string Window{get;set;}="";public List<AvatarMenuItem> Items{get;set;}=new();}
public sealed record AvatarMenuChoice(string? Action);
public sealed record AvatarSignal(string Window,bool Hover,bool Moved,bool Away=false,double X=0,double Y=0);
