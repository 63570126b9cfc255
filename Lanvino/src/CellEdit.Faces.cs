/*
 * Measures and compares cell formatting for undoable edits on an Excel workbook. Font, alignment,
 * border, fill and protection are held as small value structs with SameAs checks. FaceSeal reads
 * only the categories chosen in a Cats mask so that two readings of a range can be compared later.
 * FitWidth and the row-height flush write sizes to the sheet and report how far the result is from
 * the target, calling a supplied callback before each write. TitleEdit reads a before-state when
 * it is built and an after-state once in SealAfter, and both undo and redo go through Run.
 */
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lanvino;

internal sealed partial class CellEdit : IAction, IActionSize, ISealableAction, IPartialAction, IPendingAction, ISnapshotReach
{
    // Iteratively sets the column width until the probe's width in points matches; returns the remaining miss.
    private static double FitWidth(Excel.Range columns,Excel.Range probe,double points,double start,Action attempting)
    {
        // Column widths are kept within 0 to 255 characters, so every guess and secant step is
        // pinned to that range before it is written.
        static double Clamp(double v)=>Math.Max(0,Math.Min(255,v));
        double Width()=>Convert.ToDouble(probe.Width,CultureInfo.InvariantCulture);
        // A zero or negative target skips the search: the width is set to 0 and the measured width
        // minus the target is returned as the miss.
        if(points<=0){attempting();columns.ColumnWidth=0;return Width()-points;}
        // With no usable starting width, the first guess is the target divided by 7. For example,
        // 70 points gives 10 characters.
        double guess=Clamp(double.IsNaN(start)||start<=0?points/7:start);
        double bestWidth=guess,bestMiss=double.PositiveInfinity,lastChars=double.NaN,lastPoints=double.NaN;
        // The loop runs at most eight laps. Each lap writes a guess, then reads back both the
        // width in points and the character width that was actually stored.
        for(int lap=0;lap<8;lap++)
        {
            attempting();columns.ColumnWidth=guess;
            double got=Width();
            // The stored character width is read back instead of reusing the guess, so the best
            // width remembered is one the sheet really accepted.
            double chars=Convert.ToDouble(probe.ColumnWidth,CultureInfo.InvariantCulture);
            double miss=got-points;
            // The best lap is tracked by absolute miss, so the width finally written is the
            // closest seen, not the last one tried.
            if(Math.Abs(miss)<Math.Abs(bestMiss)){bestMiss=miss;bestWidth=chars;}
            // A miss under 0.01 points counts as a match and ends the search at once, leaving that
            // width in place.
            if(Math.Abs(miss)<0.01)return miss;
            // With two distinct samples this is a secant step through (lastChars, lastPoints) and
            // (chars, got). Example: 10 chars gave 75 pt and 9.333 gave 70.5 pt with a 70 pt
            // target, so the next guess is 9.333 + (−0.5)(−0.667)/(−4.5), about 9.259. The first
            // lap scales proportionally instead (10·70/75 = 9.333), and a zero reading adds one
            // character.
            double next=!double.IsNaN(lastPoints)&&Math.Abs(got-lastPoints)>1e-9
                ?chars+(points-got)*(chars-lastChars)/(got-lastPoints)
                :got>0?chars*points/got:chars+1;
            // The previous sample is updated before clamping, so the next secant uses the width
            // that was measured, not the clamped guess.
            lastChars=chars;lastPoints=got;
            next=Clamp(next);
            // If the step would leave the width unchanged, for example when it is pinned at a
            // clamp limit, it is nudged by 0.1 toward the target so the next lap still tests a new
            // value.
            if(Math.Abs(next-chars)<1e-6)next=Clamp(chars+Math.Sign(points-got)*0.1);
            guess=next;
        }
        // After eight laps without a match, the closest width is written again and its current
        // miss is returned.
        attempting();columns.ColumnWidth=bestWidth;
        return Width()-points;
    }
    /// <summary>
    /// These are the six borders a single cell owns: both diagonals and the four outer edges.
    /// </summary>
    internal static readonly Excel.XlBordersIndex[] CellEdgeIds =
    {
        Excel.XlBordersIndex.xlDiagonalDown, Excel.XlBordersIndex.xlDiagonalUp, Excel.XlBordersIndex.xlEdgeLeft,
        Excel.XlBordersIndex.xlEdgeTop, Excel.XlBordersIndex.xlEdgeBottom, Excel.XlBordersIndex.xlEdgeRight,
    };
    /// <summary>
    /// This is the cell set plus the inside vertical and horizontal lines, which only exist on
    /// ranges wider or taller than one cell.
    /// </summary>
    private static readonly Excel.XlBordersIndex[] GroupEdgeIds =
    {
        Excel.XlBordersIndex.xlDiagonalDown, Excel.XlBordersIndex.xlDiagonalUp, Excel.XlBordersIndex.xlEdgeLeft,
        Excel.XlBordersIndex.xlEdgeTop, Excel.XlBordersIndex.xlEdgeBottom, Excel.XlBordersIndex.xlEdgeRight,
        Excel.XlBordersIndex.xlInsideVertical, Excel.XlBordersIndex.xlInsideHorizontal,
    };
    /// <summary>
    /// Built once when the type is initialised and shared by all callers.
    /// </summary>
    internal static readonly BorderFace[] NoBorderFaces = CreateNoBorderFaces();
    /// <summary>
    /// These hold the same six borders, but the four edges use the xlLeft, xlTop, xlBottom and
    /// xlRight constants cast to XlBordersIndex rather than the xlEdge values.
    /// </summary>
    internal static readonly Excel.XlBordersIndex[] StyleEdgeIds =
    {
        Excel.XlBordersIndex.xlDiagonalDown, Excel.XlBordersIndex.xlDiagonalUp,
        (Excel.XlBordersIndex)Excel.Constants.xlLeft, (Excel.XlBordersIndex)Excel.Constants.xlTop,
        (Excel.XlBordersIndex)Excel.Constants.xlBottom, (Excel.XlBordersIndex)Excel.Constants.xlRight,
    };
    private static readonly long NarrowMinCells=ReadNarrowMin();
    /// <summary>
    /// The scope switch matches "styles" in any letter case. An unset variable gives false.
    /// </summary>
    private static readonly bool NarrowStylesOnly=string.Equals(Environment.GetEnvironmentVariable("LANVINO_SMART_NARROW_SCOPE"),"styles",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Both switches turn on only for the exact text "1". They are read once at type
    /// initialisation, so changing the environment later has no effect.
    /// </summary>
    private static readonly bool NarrowParity=Environment.GetEnvironmentVariable("LANVINO_SMART_NARROW_PARITY")=="1";
    private static readonly bool NarrowLaps=Environment.GetEnvironmentVariable("LANVINO_SMART_NARROW_LAPS")=="1";

    /// <summary>
    /// Two empty values count as equal, and exactly one empty value counts as different. Only when
    /// both have values is the supplied comparer called.
    /// </summary>
    private static bool SameValues<T>(System.Nullable<T> x, System.Nullable<T> y, Func<T, T, bool> same) where T : struct{T b;if(x.HasValue){b=x.GetValueOrDefault();}else{return!y.HasValue;}if(y.HasValue){T c=y.GetValueOrDefault();return(same(b,c));}return false;}
    /// <summary>
    /// Counting one leaf first lets the descent time cap abort before the COM read. A failed or
    /// empty local-format read stores the format itself as its own local form. A repeated format
    /// overwrites its earlier entry.
    /// </summary>
    private static void NoteLocalFormat(Excel.Range at, string value, DescentCounter counter, Dictionary<string,string> into){counter.Leaf(1);string b=null;try{b=at.NumberFormatLocal as string;}catch{}into[value]=string.IsNullOrEmpty(b)?value:b;}
    internal static bool IsGradient(FillFace f) =>f.Pattern==GradLinear||f.Pattern==GradRect;
    /// <summary>
    /// Applies the same null rules as SameValues: both null match, exactly one null does not.
    /// </summary>
    internal static bool BothSame<T>(System.Nullable<T> a,System.Nullable<T> b,System.Func<T, T, bool> s)where T:struct{T c;if(a.HasValue){c=a.GetValueOrDefault();}else{return!b.HasValue;}if(b.HasValue){T d=b.GetValueOrDefault();return s(c,d);}return false;}
    /// <summary>
    /// Looks up the ss:StyleID attribute in the SpreadsheetML namespace. An absent attribute or an
    /// unknown style id both yield null.
    /// </summary>
    private static BorderFace[] StyleBorders(System.Xml.XmlElement e, Dictionary<string,BorderFace[]> styleFaces){string b=e.GetAttribute("StyleID","urn:schemas-microsoft-com:office:spreadsheet");BorderFace[] c;return b.Length>0&&styleFaces.TryGetValue(b,out c)?c:null;}
    /// <summary>
    /// The corners are 1-based and inclusive, relative to the block. For example, (2,3)–(4,3) gives
    /// a 3×1 range starting at the block's second row, third column.
    /// </summary>
    internal static Excel.Range SubBlock(Excel.Range block,int r1,int c1,int r2,int c2)=>block.Cells[r1,c1].Resize[r2-r1+1,c2-c1+1];
    /// <summary>
    /// Returns null unless the font, subscript and superscript readings all produced values, so a
    /// partly read character is never stored.
    /// </summary>
    private static SnapshotCharacter ReadSnapshotCharacter(Excel.Font font){var f=ReadSnapshotFont(font);var sub=BulkD(()=>font.Subscript);var sup=BulkD(()=>font.Superscript);return f.HasValue&&sub.HasValue&&sup.HasValue?new SnapshotCharacter{Font=f.Value,Sub=sub.Value,Super=sup.Value}:null;}
    /// <summary>
    /// The fallback is used only when the attribute is missing or empty. Malformed text throws from
    /// int.Parse.
    /// </summary>
    private static int XmlInt(System.Xml.XmlElement e, string key, int fallback, CultureInfo invariant){string raw=e.GetAttribute(key,"urn:schemas-microsoft-com:office:spreadsheet");return raw!=null&&raw.Length>0?int.Parse(raw,invariant):fallback;}
    /// <summary>
    /// Unlike XmlInt, this never throws: a missing or unparsable value becomes NaN.
    /// </summary>
    private static double XmlDouble(System.Xml.XmlElement e, string key, CultureInfo invariant){string raw=e.GetAttribute(key,"urn:schemas-microsoft-com:office:spreadsheet");return raw!=null&&raw.Length>0&&double.TryParse(raw,NumberStyles.Float,invariant,out double v)?v:double.NaN;}
    // Representative column letter of a range.
    internal static string ColumnLetter(Excel.Range r){try{return r.EntireColumn.get_Address(false,false,Excel.XlReferenceStyle.xlA1).Split(':')[0];}catch{return"?";}}
    // Flush the pending height run and report if its first row drifted off.
    private static void FlushHeightRun(Excel.Range target,int pendingStart,ref int pendingCount,double pendingHeight,bool pendingHidden,Action attempting,List<string> notes){if(pendingCount==0)return;var run=((Excel.Range)target.Cells[pendingStart,1]).Resize[pendingCount].EntireRow;attempting();run.RowHeight=pendingHeight;if(pendingHidden){attempting();run.Hidden=true;}double drift=Convert.ToDouble(((Excel.Range)target.Cells[pendingStart,1]).EntireRow.RowHeight,CultureInfo.InvariantCulture)-(pendingHidden?0:pendingHeight);if(Math.Abs(drift)>PixelPoints)notes.Add($"row {pendingStart} {drift:+0.##;-0.##} pt");pendingCount=0;}
    private sealed class Block
    {
        /// <summary>
        /// Formats and Seal are optional and stay null when not supplied.
        /// </summary>
        public Block(string addr,object payload,FormatCapture formats=null,FaceSeal seal=null){Addr=addr;Payload=payload;Formats=formats;Seal=seal;}
        public string Addr{get;}public FaceSeal Seal{get;}public object Payload{get;}public FormatCapture Formats{get;}
    }
    /// <summary>
    /// Thrown by DescentCounter.Node to unwind a capture once the time check rejects it. The reason
    /// text becomes the message.
    /// </summary>
    private sealed class DescentCapExceeded:Exception{public DescentCapExceeded(string why):base(why){}}
    private sealed class FaceSeal
    {
        public Cats Mask;public string Num;
        public FontFace? Font;public AlignFace? Align;public FillFace? Fill;public ProtFace? Prot;
        public bool NoBorders;public BorderFace[,][] Borders;
        /// <summary>
        /// Only categories set in the mask are read. The rest stay null or false, so Same compares
        /// them as equal empties.
        /// </summary>
        public static FaceSeal Read(Excel.Range r,Cats mask)
        {
            var seal=new FaceSeal{Mask=mask};
            if((mask&Cats.Number)!=0)seal.Num=BulkS(()=>r.NumberFormat);
            if((mask&Cats.Font)!=0)seal.Font=ReadUniformFont(r);
            if((mask&Cats.Align)!=0)seal.Align=BulkAlignFace(r);
            if((mask&Cats.Fill)!=0)seal.Fill=BulkFillFace(r);
            if((mask&Cats.Prot)!=0)seal.Prot=BulkProtFace(r);
            if((mask&Cats.Border)!=0)
            {
                // Per-cell border detail is read only when some edge border exists. If the XML
                // read fails, Borders is left null.
                seal.NoBorders=NoEdgeBorders(r);
                if(!seal.NoBorders){try{seal.Borders=XmlssBorderFaces(r,r.Rows.Count,r.Columns.Count);}catch{seal.Borders=null;}}
            }
            return seal;
        }
        /// <summary>
        /// The masks must match before anything else matters, so seals read with different
        /// categories never compare as the same.
        /// </summary>
        public bool Same(FaceSeal o)=>Mask==o.Mask&&string.Equals(Num,o.Num,StringComparison.Ordinal)&&
            Both(Font,o.Font,(a,b)=>a.SameAs(b))&&Both(Align,o.Align,(a,b)=>a.SameAs(b))&&
            Both(Fill,o.Fill,(a,b)=>a.SameAs(b))&&Both(Prot,o.Prot,(a,b)=>a.SameAs(b))&&
            NoBorders==o.NoBorders&&SameBorders(Borders,o.Borders);
        private static bool SameBorders(BorderFace[,][] a,BorderFace[,][] b)
        {
            // A null border grid on either side counts as a match, so a failed XML read in Read
            // does not by itself make two seals differ.
            if(a==null||b==null)return true;
            if(a.GetLength(0)!=b.GetLength(0)||a.GetLength(1)!=b.GetLength(1))return false;
            for(int row=0;row<a.GetLength(0);row++)
                for(int col=0;col<a.GetLength(1);col++)
                {
                    BorderFace[] x=a[row,col],y=b[row,col];
                    // A cell with no faces must line up with a cell with no faces on the other
                    // side. Otherwise the face arrays are compared with FacesEqual.
                    if(x==null||y==null){if((x==null)!=(y==null))return false;}
                    else if(!FacesEqual(x,y))return false;
                }
            return true;
        }
        private static bool Both<T>(T? a,T? b,Func<T,T,bool> same)where T:struct{if(!a.HasValue)return!b.HasValue;return b.HasValue&&same(a.GetValueOrDefault(),b.GetValueOrDefault());}
    }
    private sealed class FormatCapture
    {
        public string NumUniform;public string[,] NumCells;public Dictionary<string,string> NumLocal;
        public FontFace? FontUniform;public FontFace?[,] FontCells;
        public AlignFace? AlignUniform;public AlignFace?[,] AlignCells;
        public bool BordersNone;public BorderFace[,][] BorderCells;public bool BordersFromXmlss;
        public FillFace? FillUniform;public FillFace?[,] FillCells;public Dictionary<(int,int),GradFill> Grads;
        public ProtFace? ProtUniform;public ProtFace?[,] ProtCells;
        public long Bytes;public Cats Mask;
    }
    /// <summary>
    /// Every attribute except the name is a double.
    /// </summary>
    internal readonly struct FontFace
    {
        public readonly string Name;public readonly double Size,Bold,Italic,Underline,Strike,ThemeColor,Tint,Color,ColorIndex;
        public FontFace(string name, double size, double bold, double italic,
            double underline, double strike, double themeColor, double tint, double color, double colorIndex)
        {Name=name;Size=size;Bold=bold;Italic=italic;Underline=underline;Strike=strike;ThemeColor=themeColor;Tint=tint;Color=color;ColorIndex=colorIndex;}
        public bool SameAs(FontFace o)=>string.Equals(Name,o.Name,StringComparison.Ordinal)&&Eq(Size,o.Size)&&Eq(Bold,o.Bold)&&Eq(Italic,o.Italic)&&
            Eq(Underline,o.Underline)&&Eq(Strike,o.Strike)&&Eq(ThemeColor,o.ThemeColor)&&Eq(Tint,o.Tint)&&Eq(Color,o.Color)&&Eq(ColorIndex,o.ColorIndex);
    }
    internal readonly struct AlignFace
    {
        public readonly double H,V,Wrap,Orient,Indent,Shrink,AddIndent;
        public AlignFace(double h,double v,double wrap,double orient,
            double indent,double shrink,double addIndent)
        {H=h;V=v;Wrap=wrap;Orient=orient;Indent=indent;Shrink=shrink;AddIndent=addIndent;}
        public bool SameAs(AlignFace o)=>Eq(H,o.H)&&Eq(V,o.V)&&Eq(Wrap,o.Wrap)&&Eq(Orient,o.Orient)&&
            Eq(Indent,o.Indent)&&Eq(Shrink,o.Shrink)&&Eq(AddIndent,o.AddIndent);
    }
    internal readonly struct BorderFace
    {
        public readonly double LineStyle,Weight,ColorIndex,Color;
        public BorderFace(double lineStyle,double weight,double colorIndex,double color){LineStyle=lineStyle;Weight=weight;ColorIndex=colorIndex;Color=color;}
        internal static BorderFace ReadFrom(Excel.Border border)
        {
            // A missing line is normalised to weight and colours of 0. Leftover values on an
            // unbordered edge therefore never reach SameAs or WriteTo.
            double line=SafeD(border.LineStyle,None);
            return line==None?new BorderFace(None,0,0,0):
                new BorderFace(line,SafeD(border.Weight,double.NaN),SafeD(border.ColorIndex,double.NaN),SafeD(border.Color,double.NaN));
        }
        /// <summary>
        /// NaN weight or colour is skipped, so only attributes actually read are written back.
        /// </summary>
        internal void WriteTo(Excel.Border border,bool clearAbsent)
        {
            // An absent border removes an existing line only when clearAbsent is set. Otherwise
            // the target edge is left as it was.
            if(LineStyle==None){if(clearAbsent)border.LineStyle=Excel.XlLineStyle.xlLineStyleNone;return;}
            border.LineStyle=(Excel.XlLineStyle)LineStyle;
            if(!double.IsNaN(Weight))border.Weight=(int)Weight;
            // An automatic colour index is written as automatic. Any other index is not written;
            // the explicit Color is written instead when it is known.
            if(ColorIndex==(double)Excel.XlColorIndex.xlColorIndexAutomatic)border.ColorIndex=Excel.XlColorIndex.xlColorIndexAutomatic;
            else if(!double.IsNaN(Color))border.Color=Color;
        }
        public bool SameAs(BorderFace o)
        {
            if(!Eq(LineStyle,o.LineStyle))return false;
            // None is None whatever its leftover weight.
            return LineStyle==None||(Eq(Weight,o.Weight)&&Eq(ColorIndex,o.ColorIndex)&&Eq(Color,o.Color));
        }
    }
    internal readonly struct FillFace
    {
        public readonly double ColorIndex,Color,Pattern,ThemeColor,Tint,PatColor,PatColorIndex,PatTheme,PatTint;
        public FillFace(double colorIndex,double color,double pattern,double themeColor,double tint,
            double patColor=double.NaN,double patColorIndex=double.NaN,double patTheme=double.NaN,double patTint=double.NaN)
        {ColorIndex=colorIndex;Color=color;Pattern=pattern;ThemeColor=themeColor;Tint=tint;PatColor=patColor;PatColorIndex=patColorIndex;PatTheme=patTheme;PatTint=patTint;}
        /// <summary>
        /// Pattern colour fields matter only for a real pattern: not NaN, not 1, not None, not a
        /// gradient, and with a colour index other than None.
        /// </summary>
        internal bool Patterned=>!double.IsNaN(Pattern)&&Pattern!=1&&Pattern!=None&&Pattern!=GradLinear&&Pattern!=GradRect&&ColorIndex!=None;
        public bool SameAs(FillFace o)
        {
            // Two fills whose colour index is None are equal whatever their other fields hold.
            if(ColorIndex==None&&o.ColorIndex==None)return true;
            if(!Eq(ColorIndex,o.ColorIndex)||!Eq(Color,o.Color)||!Eq(Pattern,o.Pattern)||!Eq(ThemeColor,o.ThemeColor)||!Eq(Tint,o.Tint))return false;
            return!Patterned||(Eq(PatColor,o.PatColor)&&Eq(PatColorIndex,o.PatColorIndex)&&Eq(PatTheme,o.PatTheme)&&Eq(PatTint,o.PatTint));
        }
    }
    internal readonly struct ProtFace
    {
        public readonly double Locked,Hidden;
        public ProtFace(double locked,double hidden){Locked=locked;Hidden=hidden;}
        public bool SameAs(ProtFace o)=>Eq(Locked,o.Locked)&&Eq(Hidden,o.Hidden);
    }
    /// <summary>
    /// Stops starts as an empty array, so size sums and length checks never see null.
    /// </summary>
    internal sealed class GradFill{public double Kind;public double Degree;public double RL,RR,RT,RB;public (double,double)[]Stops=Array.Empty<(double,double)>();}
    private sealed class DescentCounter
    {
        private readonly CaptureClock _clock;public long Total;
        public DescentCounter(CaptureClock clock){_clock=clock;}
        public void Leaf(long weight)
        {
            // The weight is added before the time check, so Total already includes this leaf when
            // the cap throws.
            Total+=weight;Node();
        }
        /// <summary>
        /// Any outcome other than Ok throws DescentCapExceeded carrying the reason, ending the
        /// whole descent.
        /// </summary>
        public void Node(){if(JournalCap.DecideTime(_clock,out string why)!=CaptureOutcome.Ok)throw new DescentCapExceeded(why);}
    }
    internal sealed class StyleFace
    {
        public string Name = "";public bool Existed;
        public string NumberFormat,NumberFormatLocal;
        public bool? IncNumber,IncFont,IncAlignment,IncBorder,IncPatterns,IncProtection;
        internal FontFace? Font;internal FillFace? Fill;
        internal BorderFace[] Borders;
        internal AlignFace? Align;internal ProtFace? Prot;
        internal List<string> Missed;
        internal StyleFace After;
        /// <summary>
        /// The estimate is 512 plus 2 bytes per character of the name, both format strings and the
        /// font name, plus 32 per border, plus the After style. For example, a 6-character name, a
        /// 7-character format and 6 borders give 512+26+192 = 730.
        /// </summary>
        internal long ApproxBytes=>512+(Name.Length+(NumberFormat?.Length??0)+(NumberFormatLocal?.Length??0)+(Font?.Name.Length??0))*2+(Borders?.Length??0)*32+(After?.ApproxBytes??0);
    }
    private sealed class TitleState{
        internal string Addr="";internal TypedCells Content;internal double Size;
        internal double Color,ColorIndex,Theme=double.NaN,Tint;
        internal FillFace? Fill;internal GradFill Gradient;
        internal double PatternColor,PatternColorIndex,PatternTheme=double.NaN,PatternTint;
        /// <summary>
        /// The estimate is 256, plus 2 bytes per address character, the content size, and 16 bytes
        /// per gradient stop.
        /// </summary>
        internal long Bytes=>256+Addr.Length*2+(Content?.Bytes??0)+(Gradient?.Stops.Length??0)*16;
        internal bool SameAs(TitleState o,bool banner){
            // Content and size are always compared. Colours and fill are checked only for banner
            // titles.
            if(!TypedCells.Same(Content,o.Content)||!Eq(Size,o.Size))return false;if(!banner)return true;
            if(!Eq(Color,o.Color)||!Eq(ColorIndex,o.ColorIndex)||!Eq(Theme,o.Theme)||!Eq(Tint,o.Tint))return false;
            // Both fills must be present. Gradients must match field by field and stop by stop.
            // Without a gradient, pattern colours are compared only when the pattern is not 1 and
            // the colour index is not None.
            return Fill is FillFace a&&o.Fill is FillFace b&&a.SameAs(b)&&(Gradient!=null?o.Gradient!=null&&Eq(Gradient.Kind,o.Gradient.Kind)&&Eq(Gradient.Degree,o.Gradient.Degree)&&Eq(Gradient.RL,o.Gradient.RL)&&Eq(Gradient.RR,o.Gradient.RR)&&Eq(Gradient.RT,o.Gradient.RT)&&Eq(Gradient.RB,o.Gradient.RB)&&Gradient.Stops.Length==o.Gradient.Stops.Length&&!Gradient.Stops.Where((s,i)=>s!=o.Gradient.Stops[i]).Any():o.Gradient==null&&(a.Pattern==1||a.ColorIndex==None||(Eq(PatternColor,o.PatternColor)&&Eq(PatternColorIndex,o.PatternColorIndex)&&Eq(PatternTheme,o.PatternTheme)&&Eq(PatternTint,o.PatternTint))));
        }
    }
    private sealed partial class TitleEdit:IAction,IActionSize,ISealableAction,IActionTarget,IPendingAction{
        private readonly Excel.Workbook _wb;private readonly Excel.Worksheet _ws;private readonly bool _banner;
        private readonly List<TitleState> _before;private List<TitleState> _after;
        private bool _sealAttempted;
        public string Label{get;}public string Where{get;}
        /// <summary>
        /// The estimate is 1024, plus both state lists, plus any retry states held by the replay.
        /// </summary>
        public long ApproxBytes=>1024+_before.Sum(s=>s.Bytes)+(_after?.Sum(s=>s.Bytes)??0)+_replay.RetryBytes(s=>s.Bytes);
        private BlockReplay<TitleState> _replay=new();
        /// <summary>
        /// The before-state is read here, at construction, so it reflects the sheet as it is when
        /// the action is created.
        /// </summary>
        internal TitleEdit(Excel.Workbook wb,Excel.Worksheet ws,string addr,bool banner,string label){_wb=wb;_ws=ws;_banner=banner;Label=label;Where=ActionScope.Describe(wb,ws,label);_before=new(){Read(new TitleState{Addr=addr})};}
        /// <summary>
        /// This copy is marked as already sealed, so SealAfter will not read the sheet again over
        /// the recovered after-state.
        /// </summary>
        private TitleEdit(TitleEdit source,List<TitleState> before,List<TitleState> after,BlockReplay<TitleState> replay){_wb=source._wb;_ws=source._ws;_banner=source._banner;Label=source.Label+" (redo recovery)";Where=source.Where;_before=before;_after=after;_replay=replay;_sealAttempted=true;}
        public bool HasPendingRestore=>_replay.HasPendingRestore;
        /// <summary>
        /// Returns null when no after-state was sealed or when the replay yields no recovery.
        /// Otherwise it wraps the replay's two state lists in a new action.
        /// </summary>
        public IAction TakeUndoRecovery(){if(_after==null)return null;BlockReplay<TitleState> replay=_replay.TakeUndoRecovery(_before,_after,out var first,out var second);return replay==null?null:new TitleEdit(this,first,second,replay);}
        /// <summary>
        /// The target is always the first before-state's address on the stored sheet.
        /// </summary>
        public Excel.Range TargetRange()=>_ws.Range[_before[0].Addr];
        public bool Resolve(out string why)=>ActionScope.Resolve(_wb,_ws,out why);
        public bool OnSheet(string wb,string ws)=>ActionScope.OnSheet(_wb,_ws,wb,ws);
        /// <summary>
        /// SealAfter reads the sheet only on its first call. On failure the error is logged and
        /// _after stays null, which also blocks TakeUndoRecovery.
        /// </summary>
        public void SealAfter(){if(_sealAttempted)return;_sealAttempted=true;try{_after=new(){Read(_before[0])};}catch(Exception x){Log.Error(Label+": title after-state sealing failed — retained without an unverified retry",x);}}
        /// <summary>
        /// Undo calls Run with true and redo with false. The application argument is not used by
        /// either.
        /// </summary>
        public ActionResult Undo(Excel.Application app,out string note)=>Run(true,out note);public ActionResult Redo(Excel.Application app,out string note)=>Run(false,out note);
    }
}
