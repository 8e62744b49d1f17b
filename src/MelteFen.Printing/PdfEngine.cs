/*
 * Turns a ZPL label string into a one-page PDF and a PNG raster drawn at printer dot resolution,
 * and builds ZPL for diagnostic labels. BuildDrawingPlan scans the ZPL line by line into a list of
 * drawing elements. Draw replays that one plan onto a PdfSharp page, scaled from dots to points,
 * and onto a Skia bitmap in dots, so both outputs come from a single parse. The PNG is stored
 * base64 in the PDF's document info under a custom key, where ExtractImmutableRaster can read it
 * back, and a SHA-256 hex digest of the PDF bytes is returned with it. The font resolver must be
 * registered before text is drawn, and RenderCore does this on every call.
 */
using System; using System.Collections.Generic; using System.IO; using System.Security.Cryptography; using System.Text.RegularExpressions; using PdfSharp.Drawing; using PdfSharp.Fonts; using PdfSharp.Pdf; using PdfSharp.Pdf.IO; using SkiaSharp; using ZXing; using ZXing.Common;

namespace MelteFen.Printing { public sealed class PortableFonts:IFontResolver { static readonly byte[] FontBytes=ReadFont(); static readonly object Gate=new(); static bool _initialized; public static void Initialize(){lock(Gate){if(_initialized) return;GlobalFontSettings.FontResolver=new PortableFonts();_initialized=true;}}
/// <summary>
/// Runs once, when the static FontBytes field is initialized, so every resolver call and every Skia
/// typeface shares the same in-memory copy of the embedded font.
/// </summary>
static byte[] ReadFont(){using var s=typeof(PortableFonts).Assembly.GetManifestResourceStream("MelteFen.Fonts.NotoSans-Regular.ttf")!;using var m=new MemoryStream();s.CopyTo(m);return m.ToArray();}
/// <summary>
/// Every family and style request resolves to one face name with no simulated bold or italic, and
/// GetFont returns the same bytes whatever face is asked for. CreateTypeface builds a new Skia
/// typeface on each call, and the caller disposes it.
/// </summary>
public FontResolverInfo ResolveTypeface(string familyName,bool bold,bool italic)=>new("PELDELIN-NotoSans",false,false); public byte[] GetFont(string faceName)=>FontBytes; public static SKTypeface CreateTypeface(){using var data=SKData.CreateCopy(FontBytes);return SKTypeface.FromData(data,0);} }

/// <summary>
/// Width and height in inches are dots divided by DPI; for example, 812 dots at 203 DPI gives 4.
/// </summary>
public sealed class PdfLabelDocument { public byte[] PdfBytes{get;set;} public string Sha256{get;set;} public byte[] RasterPngBytes{get;set;} public decimal WidthInches{get;set;} public decimal HeightInches{get;set;} }
/// <summary>
/// RasterKey is both the name RenderCore writes the base64 PNG under in the PDF info dictionary and
/// the name ExtractImmutableRaster reads it back from.
/// </summary>
public sealed class ZplPdfRenderer:IPdfLabelRenderer { private const string RasterKey="/PELDELINImmutableRaster";
public PdfLabelDocument Render(string zpl,int dpi,int widthDots,int heightDots)=>RenderCore(zpl,dpi,widthDots,heightDots,false);
/// <summary>
/// Same output as Render, with a rotated watermark also drawn on both the PDF page and the raster.
/// </summary>
public PdfLabelDocument RenderProof(string zpl,int dpi,int widthDots,int heightDots)=>RenderCore(zpl,dpi,widthDots,heightDots,true);
/// <summary>
/// The bitmap is sized in printer dots and cleared to white, so any dot the plan does not paint
/// shows as white in the PNG.
/// </summary>
PdfLabelDocument RenderCore(string zpl,int dpi,int widthDots,int heightDots,bool proof){ if(string.IsNullOrWhiteSpace(zpl)) throw new ArgumentException("Resolved label output is required.","zpl"); if(dpi<=0||widthDots<=0||heightDots<=0) throw new ArgumentOutOfRangeException("dpi","Valid label geometry is required."); PortableFonts.Initialize(); using var bitmap=new SKBitmap(widthDots,heightDots,false); using var canvas=new SKCanvas(bitmap);using var ms=new MemoryStream(); canvas.Clear(SKColors.White);
// The page size in inches is dots/DPI. The plan is built once and drawn on both surfaces, so they
// always agree. For the proof watermark, scale is points per dot (72/203 ≈ 0.355 at 203 DPI). This
// lets the 28-dot Skia text and the 28×scale-point PDF text come out the same physical size at the
// same −16° angle.
using var document=new PdfDocument(); var page=document.AddPage();page.Width=XUnit.FromInch(widthDots/(double)dpi);page.Height=XUnit.FromInch(heightDots/(double)dpi); using(var gfx=XGraphics.FromPdfPage(page)){ var plan=BuildDrawingPlan(zpl,widthDots,heightDots); Draw(plan,new PdfSurface(gfx,dpi)); Draw(plan,new SkiaSurface(canvas)); if(proof){ double scale=72.0/dpi; using var typeface=PortableFonts.CreateTypeface(); using var paint=new SKPaint{Color=new SKColor(160,25,25,125),TextSize=28,Typeface=typeface,IsAntialias=true,TextAlign=SKTextAlign.Center}; canvas.Save();canvas.Translate(widthDots/2f,heightDots/2f);canvas.RotateDegrees(-16);canvas.DrawText("MAC DEVELOPMENT — NOT FOR PRODUCTION",0,10,paint);canvas.Restore(); var saved=gfx.Save();gfx.TranslateTransform(widthDots*scale/2,heightDots*scale/2);gfx.RotateTransform(-16);gfx.DrawString("MAC DEVELOPMENT — NOT FOR PRODUCTION",new XFont("Noto Sans",28d*scale),new XSolidBrush(XColor.FromArgb(125,160,25,25)),new XRect(-widthDots*scale/2,-14*scale,widthDots*scale,32*scale),XStringFormats.Center);gfx.Restore(saved);} }
// The PNG is encoded only after the graphics block has closed and all drawing is done. The raster
// goes into the info dictionary before Save, so the hash taken over the saved bytes also covers
// the embedded image.
using var image=SKImage.FromBitmap(bitmap); using var data=image.Encode(SKEncodedImageFormat.Png,100); var png=data.ToArray(); document.Info.Title=proof?"PELDELIN Tag Print — Development Proof":"PELDELIN Tag Print Label"; document.Info.Creator="PELDELIN Tag Print Mac Development";document.Info.Elements.SetString(RasterKey,Convert.ToBase64String(png)); document.Save(ms,false);var bytes=ms.ToArray();return new PdfLabelDocument{PdfBytes=bytes,Sha256=Sha256(bytes),RasterPngBytes=png,WidthInches=widthDots/(decimal)dpi,HeightInches=heightDots/(decimal)dpi}; }
/// <summary>
/// Returns the raster that was stored at render time rather than drawing it again. An empty input,
/// a missing entry and bad base64 each become an InvalidOperationException, and the base64 error is
/// kept as the inner exception.
/// </summary>
public byte[] ExtractImmutableRaster(byte[] pdfBytes){ if(pdfBytes==null||pdfBytes.Length==0) throw new InvalidOperationException("The historical PDF snapshot is missing."); using var ms=new MemoryStream(pdfBytes,false);using var document=PdfReader.Open(ms,PdfDocumentOpenMode.Import); var encoded=document.Info.Elements.GetString(RasterKey); if(string.IsNullOrWhiteSpace(encoded)) throw new InvalidOperationException("The historical PDF does not contain its immutable graphical print image."); try{return Convert.FromBase64String(encoded);}catch(System.FormatException e){throw new InvalidOperationException("The historical PDF graphical image is corrupt.",e);} }
/// <summary>
/// A null input is hashed as zero bytes. The result is 64 lowercase hex characters with no
/// separators.
/// </summary>
public string Sha256(byte[] bytes){if(bytes==null)bytes=Array.Empty<byte>(); using var sha=SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-",string.Empty).ToLowerInvariant();}

/// <summary>
/// Carriage returns are removed and the ZPL is split on line feeds, so each field's commands must
/// share a line with its ^FO. The ^BY module width carries over: it applies to its own line and
/// every later line until the next ^BY. It starts at 2 and never drops below 1.
/// </summary>
public IList<ZplDrawingElement> BuildDrawingPlan(string zpl,int pageWidth,int pageHeight){var plan=new List<ZplDrawingElement>(); var lines=zpl.Replace("\r",string.Empty).Split('\n'); int module=2; foreach(var line in lines){var byMatch=Regex.Match(line,@"\^BY(\d+)(?:,[^,\^]*)?(?:,(\d+))?");if(byMatch.Success)module=Math.Max(1,int.Parse(byMatch.Groups[1].Value));ParseLine(line,pageWidth,pageHeight,module,plan);}return plan;}
/// <summary>
/// A line with no ^FO, such as ^XA or ^PW, adds nothing to the plan. Only the first ^FO on a line
/// is used.
/// </summary>
static void ParseLine(string line,int pageWidth,int pageHeight,int moduleWidth,IList<ZplDrawingElement> plan){var fo=Regex.Match(line,@"\^FO(\d+),(\d+)");if(!fo.Success)return;int x=int.Parse(fo.Groups[1].Value),y=int.Parse(fo.Groups[2].Value);
// A box whose border is at least as thick as its smaller side is stored as a solid fill. For
// example, 772,90,90 becomes a fill and 772,366,3 becomes an outline. The return stops any barcode
// or text parsing on the same line.
var gb=Regex.Match(line,@"\^GB(\d+),(\d+),(\d+)");if(gb.Success){int w=int.Parse(gb.Groups[1].Value),h=int.Parse(gb.Groups[2].Value),thickness=int.Parse(gb.Groups[3].Value);plan.Add(new ZplDrawingElement{Kind=thickness>=Math.Min(w,h)?ZplDrawingKind.Fill:ZplDrawingKind.Stroke,X=x,Y=y,Width=w,Height=h,Thickness=thickness});return;}
// The lazy match takes the text up to the first ^FS after ^FD. With no ^FD, the value is empty.
var fdMatch=Regex.Match(line,@"\^FD(.*?)\^FS");var value=fdMatch.Success?fdMatch.Groups[1].Value:string.Empty;
// Only normal-orientation Code 128 is matched. Group 2 is the interpretation-line flag and group 5
// the mode. Modes D and U mark the value as GS1 and strip its parentheses. When the flag is Y, the
// encoded text goes 2 dots below the bars, to the right edge of the page.
var code128=Regex.Match(line,@"\^BCN,(\d+)(?:,([YN]))?(?:,([YN]))?(?:,([YN]))?(?:,([NUAD]))?");if(code128.Success){int height=int.Parse(code128.Groups[1].Value);string mode=code128.Groups[5].Value;bool gs1=mode=="D"||mode=="U";string encoded=gs1?Gs1Value(value):value;plan.Add(ZplDrawingElement.Barcode(BarcodeFormat.CODE_128,encoded,x,y,height,moduleWidth,gs1));if(code128.Groups[2].Value=="Y")plan.Add(ZplDrawingElement.Text(encoded,x,y+height+2,12,8,false,Math.Max(1,pageWidth-x),"L",1,0));return;}
// Digits are printed unless the flag is exactly N, so a missing flag still prints them. module9 is
// the 9-module space outside the bars that holds the first and last digits.
var upc=Regex.Match(line,@"\^BUN,(\d+)(?:,([YN]))?(?:,([YN]))?(?:,([YN]))?");if(upc.Success){int height=int.Parse(upc.Groups[1].Value),module9=9*moduleWidth; string encoded=UpcValue(value);plan.Add(ZplDrawingElement.UpcA(encoded,x,y,height,moduleWidth));if(upc.Groups[2].Value!="N"){int textY=y+height;
// The number system digit is centred in the 9 modules to the left of the bars.
plan.Add(ZplDrawingElement.Text(encoded.Substring(0,1),x-module9,textY,9,9,false,module9,"C",1,0));
// Digits 2 to 6 start after the 3-module start guard and span the 42 modules of the left half (6
// digits × 7).
plan.Add(ZplDrawingElement.Text(encoded.Substring(1,5),x+3*moduleWidth,textY,9,9,false,42*moduleWidth,"C",1,0));
// The right group starts at 50 modules: 3 for the start guard, 42 for the left half and 5 for the
// centre guard.
plan.Add(ZplDrawingElement.Text(encoded.Substring(6,5),x+50*moduleWidth,textY,9,9,false,42*moduleWidth,"C",1,0));
// The check digit sits just past the 95-module symbol. With a module width of 2, that is x+190.
plan.Add(ZplDrawingElement.Text(encoded.Substring(11,1),x+95*moduleWidth,textY,9,9,false,module9,"C",1,0));}return;}
// Strips a leading error-correction and input-mode prefix such as "QA," from the field data. The
// ^BQ magnification is then used as the size of each QR module in dots.
var qr=Regex.Match(line,@"\^BQN,2,(\d+)");if(qr.Success){string data=Regex.Replace(value,@"^[HQML]A,",string.Empty);plan.Add(ZplDrawingElement.Barcode(BarcodeFormat.QR_CODE,data,x,y,0,int.Parse(qr.Groups[1].Value),false)); return;}
// Text needs both ^A0N and ^FD. ^FR anywhere on the line reverses it. ^FB supplies the box width,
// line count, spacing and alignment. Without ^FB the text is one left-aligned line that reaches
// the right page edge. Both surfaces draw only "C" as centred and anything else as left-aligned.
var text=Regex.Match(line,@"\^A0N,(\d+),(\d+)");if(text.Success&&fdMatch.Success){var fb=Regex.Match(line,@"\^FB(\d+),(\d+),(\-?\d+),([CLRJ])");plan.Add(ZplDrawingElement.Text(value,x,y,int.Parse(text.Groups[1].Value),int.Parse(text.Groups[2].Value),line.Contains("^FR"),fb.Success?int.Parse(fb.Groups[1].Value):Math.Max(1,pageWidth-x),fb.Success?fb.Groups[4].Value:"L",fb.Success?int.Parse(fb.Groups[2].Value):1,fb.Success?int.Parse(fb.Groups[3].Value):0));}}
/// <summary>
/// Elements are drawn in plan order, so later items paint over earlier ones. Reversed text is
/// white, so it shows only over an earlier fill, such as the ^GB bands in the sample label.
/// </summary>
static void Draw(IEnumerable<ZplDrawingElement> plan,ISurface surface){foreach(var item in plan){if(item.Kind==ZplDrawingKind.Fill)surface.Fill(item.X,item.Y,item.Width,item.Height);else if(item.Kind==ZplDrawingKind.Stroke)surface.Stroke(item.X,item.Y,item.Width,item.Height,item.Thickness);else if(item.Kind==ZplDrawingKind.Text)surface.Text(item.Value,item.X,item.Y,item.FontHeight,item.FontWidth,item.Reverse,item.Width,item.Alignment,item.MaxLines,item.LineSpacing);else if(item.Kind==ZplDrawingKind.Barcode){if(item.BarcodeFormat==BarcodeFormat.UPC_A)DrawUpcA(surface,item);else DrawBarcode(surface,item.BarcodeFormat,item.Value,item.X,item.Y,item.Height,item.ModuleWidth,item.Gs1);}}}
/// <summary>
/// All arguments are in printer dots, and each surface converts them to its own units.
/// </summary>
interface ISurface { void Fill(int x,int y,int w,int h); void Stroke(int x,int y,int w,int h,int thickness); void Text(string value,int x,int y,int height,int width,bool reverse,int allocationWidth,string align,int maxLines,int lineSpacing); }
/// <summary>
/// Each dot becomes 72/DPI points. Font size is 0.78 of the dot height, with a floor of 4 pt, and
/// the pen is never thinner than 0.5 pt. The layout box height is the larger of one line and
/// maxLines×(height+spacing).
/// </summary>
sealed class PdfSurface:ISurface { readonly XGraphics _g;readonly double _s;public PdfSurface(XGraphics g,int dpi){_g=g;_s=72.0/dpi;}public void Fill(int x,int y,int w,int h)=>_g.DrawRectangle(XBrushes.Black,x*_s,y*_s,w*_s,h*_s); public void Stroke(int x,int y,int w,int h,int thickness)=>_g.DrawRectangle(new XPen(XColors.Black,Math.Max(0.5,thickness*_s)),x*_s,y*_s,w*_s,h*_s); public void Text(string value,int x,int y,int height,int width,bool reverse,int allocationWidth,string align,int maxLines,int lineSpacing){var font=new XFont("Noto Sans",Math.Max(4,height*_s*.78),PdfSharp.Drawing.XFontStyleEx.Regular);var brush=reverse?XBrushes.White:XBrushes.Black;var xs=align=="C"?XStringFormats.TopCenter:XStringFormats.TopLeft; _g.DrawString(value??string.Empty,font,brush,new XRect(x*_s,y*_s,allocationWidth*_s,Math.Max(height,maxLines*(height+lineSpacing))*_s),xs);}}
/// <summary>
/// Works directly in dots. Fills and strokes are not antialiased, which keeps bar edges on whole
/// pixels. Text is clipped to its allocation box, and the baseline is moved down by the negative
/// ascent so the glyph tops sit at y. Centring uses the measured text width.
/// </summary>
sealed class SkiaSurface:ISurface { readonly SKCanvas _g;public SkiaSurface(SKCanvas g){_g=g;} public void Fill(int x,int y,int w,int h){using var p=new SKPaint{Color=SKColors.Black,IsAntialias=false};_g.DrawRect(x,y,w,h,p);} public void Stroke(int x,int y,int w,int h,int thickness){using var p=new SKPaint{Color=SKColors.Black,Style=SKPaintStyle.Stroke,StrokeWidth=Math.Max(1,thickness),IsAntialias=false};_g.DrawRect(x,y,w,h,p);} public void Text(string value,int x,int y,int height,int width,bool reverse,int allocationWidth,string align,int maxLines,int lineSpacing){using var typeface=PortableFonts.CreateTypeface();using var p=new SKPaint{Typeface=typeface,TextSize=Math.Max(4,height*.78f),Color=reverse?SKColors.White:SKColors.Black,IsAntialias=true}; float dx=align=="C"?(allocationWidth-p.MeasureText(value??string.Empty))/2:0; _g.Save();_g.ClipRect(new SKRect(x,y,x+allocationWidth,y+Math.Max(height,maxLines*(height+lineSpacing))),SKClipOperation.Intersect,false);_g.DrawText(value??string.Empty,x+dx,y-p.FontMetrics.Ascent,p);_g.Restore();}}
/// <summary>
/// UPC-A left-hand (odd parity) and right-hand bar patterns, indexed by digit. Each pattern is 7
/// modules.
/// </summary>
static readonly string[] UpcLeft={"0001101","0011001","0010011","0111101","0100011","0110001","0101111","0111011","0110111","0001011"},UpcRight={"1110010","1100110","1101100","1000010","1011100","1001110","1010000","1000100","1001000","1110100"};
/// <summary>
/// Removes the GS1 parentheses, so "(01)123" becomes "01123".
/// </summary>
static string Gs1Value(string value)=>Regex.Replace(value??string.Empty,@"[()]",string.Empty);
/// <summary>
/// Even indexes are weighted 3. For "03600029145", odd=14 and even=16, so 3×14+16=58 and the check
/// digit is 10−8=2, giving "036000291452". A 12-digit input is returned unchanged only if its last
/// digit matches.
/// </summary>
static string UpcValue(string value){ if(value==null||!Regex.IsMatch(value,@"^[0-9]{11}([0-9])?$")) throw new InvalidOperationException("UPC-A PDF output requires 11 ASCII digits or a valid 12-digit value."); int odd=0,even=0;for(int i=0;i<11;i++){int d=value[i]-'0';if(i%2==0)odd+=d;else even+=d;}char check=(char)('0'+((3*odd+even)%10==0?0:10-(3*odd+even)%10)); if(value.Length==12){if(value[11]!=check)throw new InvalidOperationException("UPC-A PDF output has an invalid check digit.");return value;}return value+check; }
/// <summary>
/// Builds 3 + 6×7 + 5 + 6×7 + 3 = 95 modules, where '1' is a dark module.
/// </summary>
static string UpcModules(string value){ if(value==null||value.Length!=12||!Regex.IsMatch(value,@"^[0-9]{12}$")) throw new InvalidOperationException("UPC-A PDF output requires a complete 12-digit value."); var b=new System.Text.StringBuilder("101");for(int i=0;i<6;i++)b.Append(UpcLeft[value[i]-'0']);b.Append("01010");for(int i=6;i<12;i++)b.Append(UpcRight[value[i]-'0']);return b.Append("101").ToString(); }
/// <summary>
/// Each dark module is filled on its own. The guard modules (0–2, 45–49 and 92–94) run
/// GuardExtensionDots further down than the data bars.
/// </summary>
static void DrawUpcA(ISurface surface,ZplDrawingElement item){var modules=UpcModules(item.Value);for(int i=0;i<modules.Length;i++){if(modules[i]=='1'){var guard=i<3 || (i>=45&&i<50) || i>=92;surface.Fill(item.X+i*item.ModuleWidth,item.Y,item.ModuleWidth,item.Height+(guard?item.GuardExtensionDots:0));}}}
/// <summary>
/// Asking ZXing for a 1×1 size returns its smallest matrix, one cell per module. The quiet-zone
/// margin is 4 modules for QR and 10 for linear codes. Each run of dark cells in a row becomes one
/// fill. Linear bars take the given height, while QR cells are scale×scale squares. An empty value
/// draws nothing.
/// </summary>
static void DrawBarcode(ISurface surface,BarcodeFormat format,string value,int x,int y,int height,int scale,bool gs1){if(string.IsNullOrWhiteSpace(value))return;var options=new Dictionary<EncodeHintType,object>();options[EncodeHintType.MARGIN]=format==BarcodeFormat.QR_CODE?4:10;if(gs1)options[EncodeHintType.GS1_FORMAT]=true;var matrix=new MultiFormatWriter().encode(value,format,1,1,options);int s=Math.Max(1,scale),barHeight=format==BarcodeFormat.QR_CODE?matrix.Height*s:Math.Max(1,height);for(int row=0;row<matrix.Height;row++){int col=0;while(col<matrix.Width){if(!matrix[col,row]){col++;continue;}int start=col;while(col<matrix.Width&&matrix[col,row])col++;int yy=format==BarcodeFormat.QR_CODE?y+row*s:y;int hh=format==BarcodeFormat.QR_CODE?s:barHeight;surface.Fill(x+start*s,yy,(col-start)*s,hh);}}}
}

/// <summary>
/// Width means something different by kind: the allocation width for text, the box width for ^GB,
/// and 95 modules for UPC-A.
/// </summary>
public enum ZplDrawingKind{Fill,Stroke,Text,Barcode} public sealed class ZplDrawingElement { public ZplDrawingKind Kind{get;set;} public int X{get;set;} public int Y{get;set;} public int Width{get;set;} public int Height{get;set;} public int Thickness{get;set;} public string Value{get;set;} public int FontHeight{get;set;} public int FontWidth{get;set;} public bool Reverse{get;set;} public string Alignment{get;set;} public int MaxLines{get;set;} public int LineSpacing{get;set;} public BarcodeFormat BarcodeFormat{get;set;} public int ModuleWidth{get;set;} public bool Gs1{get;set;} public int GuardExtensionDots{get;set;} public int QuietZoneDots{get;set;}
/// <summary>
/// The Text factory sets both Height and FontHeight from the same value. The UpcA factory adds
/// guard bars 5 modules longer.
/// </summary>
public static ZplDrawingElement Text(string value,int x,int y,int height,int width,bool reverse,int allocationWidth,string align,int maxLines,int spacing)=>new(){Kind=ZplDrawingKind.Text,Value=value??string.Empty,X=x,Y=y,Height=height,FontHeight=height,FontWidth=width,Reverse=reverse,Width=allocationWidth,Alignment=align,MaxLines=maxLines,LineSpacing=spacing}; public static ZplDrawingElement Barcode(BarcodeFormat format,string value,int x,int y,int height,int module,bool gs1)=>new(){Kind=ZplDrawingKind.Barcode,BarcodeFormat=format,Value=value??string.Empty,X=x,Y=y,Height=height,ModuleWidth=module,Gs1=gs1}; public static ZplDrawingElement UpcA(string value,int x,int y,int height,int module)=>new(){Kind=ZplDrawingKind.Barcode,BarcodeFormat=BarcodeFormat.UPC_A,Value=value??string.Empty,X=x,Y=y,Width=95*module,Height=height,ModuleWidth=module,GuardExtensionDots=5*module,QuietZoneDots=9*module}; }
public sealed class DiagnosticZplRenderer : MelteFen.Application.IDiagnosticLabelRenderer {
    /// <summary>
    /// Any kind other than the two shown throws.
    /// </summary>
    public string Render(MelteFen.Domain.DiagnosticLabelKind kind) {
        if (kind == MelteFen.Domain.DiagnosticLabelKind.AlignmentTest) return RenderAlignmentTest();
        if (kind == MelteFen.Domain.DiagnosticLabelKind.SamplePeldelin) return RenderSamplePeldelin();
        throw new ArgumentOutOfRangeException(nameof(kind));
    }

    /// <summary>
    /// The frame starts 20 dots in and is 772 wide, so it ends at 792, 20 dots from the 812-dot
    /// edge.
    /// </summary>
    private static string RenderAlignmentTest() {
        var z = BeginLabel();
        // 812 x 406 dots is verified 4.00 x 2.00 inches at 203 DPI.
        z.AppendLine("^FO20,20^GB772,366,3^FS");
        // Internal cross marks avoid relying on the printer's head-to-media centering.
        z.AppendLine("^FO405,20^GB2,366,2^FS");
        // A horizontal centre line at y=203, half of the 406-dot label length.
        z.AppendLine("^FO20,203^GB772,2,2^FS");
        // The corner squares have a 5-dot border on a 42-dot box, so the PDF renderer draws them
        // as outlines, not fills.
        z.AppendLine("^FO20,20^GB42,42,5^FS");
        z.AppendLine("^FO750,20^GB42,42,5^FS");
        z.AppendLine("^FO20,344^GB42,42,5^FS");
        z.AppendLine("^FO750,344^GB42,42,5^FS");

        // Font 0 here is scalable A0; explicit widths prevent the printer's font resolver from substituting a bitmap style.
        z.AppendLine("^FO374,24^A0N,18,14^FDTOP^FS");
        z.AppendLine("^FO24,184^A0N,18,14^FDLEFT^FS");
        z.AppendLine("^FO704,184^A0N,18,14^FDRIGHT^FS");
        z.AppendLine("^FO364,364^A0N,16,13^FDBOTTOM^FS");
        z.AppendLine("^FO86,42^A0N,34,21^FDZD621 4x2 ALIGNMENT TEST^FS");
        z.AppendLine("^FO86,84^A0N,25,13^FD4.00 x 2.00 INCHES | 812 x 406 DOTS | 203 DPI^FS");
        z.AppendLine("^FO86,113^A0N,18,12^FDFONT 18: SAFE BOUNDARY = 20 DOTS FROM EACH EDGE^FS");
        z.AppendLine("^FO86,139^A0N,24,15^FDFONT 24: CENTER LINES X=406 AND Y=203^FS");
        z.AppendLine("^FO86,168^A0N,30,19^FDFONT 30: ONE DIAGNOSTIC LABEL ONLY^FS");
        // Equal-space Code 128: deterministic B-set, no check digit expected, no module ratio tuning.
        z.AppendLine("^FO100,246^BY2,3,58^BCN,58,N,N,N,A^FD>:ZD621^FS");
        z.AppendLine("^FO100,309^A0N,18,14^FDCODE 128 SAMPLE: ZD621^FS");
        z.AppendLine("^FO274,340^A0N,16,13^FDNOT A PRODUCTION LABEL^FS");
        return EndLabel(z);
    }

    private static string RenderSamplePeldelin() {
        // The builder's result supplies both the barcode field data and the readable text printed
        // below it.
        var gs1 = MelteFen.Application.Gs1DataBuilder.Build("00012345678905", MelteFen.Application.DiagnosticTestData.PackDate, "DEMO-42");
        var z = BeginLabel();
        // Diagnostic-only sample: no product brand, no shipper name, no customer data.
        z.AppendLine("^FO20,20^GB772,90,90^FS");
        z.AppendLine("^FO344,24^A0N,42,28^FR^FDDEMO^FS");
        z.AppendLine("^FO250,70^A0N,24,18^FR^FDNOT FOR PRODUCT USE^FS");
        z.AppendLine("^FO24,120^A0N,27,20^FDDEMO INTEGRITY FAMILY FARMS^FS");
        z.AppendLine("^FO24,154^A0N,21,14^FDWATERMELON - SEEDLESS / 45 COUNT / USA^FS");
        z.AppendLine("^FO24,184^A0N,20,18^FDGTIN: 00012345678905^FS");
        z.AppendLine("^FO24,214^A0N,19,14^FDLOT: DEMO-42    PACK DATE: 2026-08-27^FS");
        z.AppendLine("^FO640,120^GB152,90,3^FS");
        z.AppendLine("^FO654,130^A0N,18,16^FDVOICE PICK^FS");
        z.AppendLine("^FO662,160^A0N,34,28^FD4789^FS");
        // Reviewed sample GS1 element string; parentheses are not valid Code 128 characters.
        z.AppendLine("^FO40,246^BY2,3,82^BCN,82,N,N,N,D^FD" + gs1.ZebraModeDFieldData + "^FS");
        z.AppendLine("^FO24,338^A0N,18,14^FD" + gs1.HumanReadableText + "^FS");
        // A solid 21-dot band that the reversed warning text on the next line prints on.
        z.AppendLine("^FO20,365^GB772,21,21^FS");
        z.AppendLine("^FO98,368^A0N,16,13^FR^FDDEMO - NEVER APPLY TO A PRODUCE CASE^FS");
        return EndLabel(z);
    }

    /// <summary>
    /// Sets print width 812 and label length 406 in dots, label home at 0,0, and normal
    /// orientation, matching the 4×2-inch size at 203 DPI.
    /// </summary>
    private static System.Text.StringBuilder BeginLabel() {
        var z = new System.Text.StringBuilder();
        z.AppendLine("^XA");
        z.AppendLine("^PW812");
        z.AppendLine("^LL406");
        z.AppendLine("^LH0,0");
        z.AppendLine("^PON");
        return z;
    }
    /// <summary>
    /// Prints one copy, then closes the label format.
    /// </summary>
    private static string EndLabel(System.Text.StringBuilder zpl) { zpl.AppendLine("^PQ1,0,1,N"); zpl.AppendLine("^XZ"); return zpl.ToString(); }
}
}
