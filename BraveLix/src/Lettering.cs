/*
 * Builds a two-part lettering sign: a single capital initial with a name laid across it, plus
 * optional decorative objects and paint regions. LetteringArt turns the settings into positioned
 * GDI+ paths. Lettering.Generate rasterizes those paths onto one shared grid and builds contour
 * distance fields from them. It then combines the fields with min for intersection and max for
 * union into per-piece volumes: the base cut with pockets, the name, each object and each visible
 * paint inlay. All pieces share the same grid width, height and cell size, so their fields line up
 * cell for cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Globalization;

namespace BraveLix
{

/// <summary>
/// Owns every path it creates and must be disposed. On a failed constructor the initial and name
/// paths are released before the exception propagates.
/// </summary>
internal sealed class LetteringArt : IDisposable
{
    public static readonly string[] Fonts = new[]{"Segoe Script","Segoe UI","Georgia","Arial","Arial Black","Times New Roman","Calibri","Cambria","Candara","Century Gothic","Tahoma","Verdana","Trebuchet MS","Garamond","Comic Sans MS","Lucida Handwriting","Bradley Hand ITC","Impact"};
    public readonly GraphicsPath Initial;
    public readonly GraphicsPath Name;
    public readonly List<GraphicsPath> Objects=new List<GraphicsPath>();
    public readonly List<GraphicsPath> Paints=new List<GraphicsPath>();
    /// <summary>
    /// Union of the initial, name and object bounds; paint polygons are not included, so paint
    /// outside these shapes falls beyond the raster margin.
    /// </summary>
    public readonly RectangleF Bounds;
    /// <summary>
    /// Paint polygons are stored relative to this point, so they follow the initial when it is
    /// moved.
    /// </summary>
    public readonly PointF InitialOrigin;
    public LetteringArt(LetteringSettings s)
    {
        // Counting text elements rather than chars lets a letter built from combining characters
        // pass as one letter.
        string inits=s.Initial.Trim(),name=s.Name.Trim();if(new StringInfo(inits).LengthInTextElements!=1||!char.IsLetter(inits,0))throw new InvalidOperationException("Digite uma única letra para a inicial.");if(name.Length==0)throw new InvalidOperationException("Digite o nome que ficará sobre a inicial.");
        var initial=Glyph(inits.ToUpperInvariant(),Fonts[s.InitialFont],FontStyle.Bold);
        try
        {
            var named=ConnectedScript.Compose(name,s.Font,s.Height*s.NameScale/100d);
            try
            {
                if(named.PointCount==0)throw new InvalidOperationException("O nome precisa conter caracteres visíveis.");
                RectangleF ib=initial.GetBounds();
                // Scales the 100-unit glyph so its drawn height equals Height·InitialScale/100.
                // For example, Height 60 and InitialScale 100 on a glyph 72 units tall give a fit
                // of 60/72 ≈ 0.833.
                float initialFit=(float)(s.Height*s.InitialScale/100d/ib.Height);
                // Y is negated because GDI+ y grows downward, while the settings treat positive Y
                // as up; a zero fit empties the path instead of collapsing it to a point.
                if(initialFit==0)initial.Reset();else Layout(initial,initialFit*(float)s.InitialXScale,initialFit*(float)s.InitialYScale,(float)s.InitialX,-(float)s.InitialY);
                float fit=(float)(s.Height*s.NameScale/100d/named.GetBounds().Height);
                if(fit==0)named.Reset();else Layout(named,fit*(float)s.NameXScale,fit*(float)s.NameYScale,(float)s.X,-(float)s.Y);
                // Empty paths are skipped so their bounds do not drag the union toward the origin.
                RectangleF full=initial.PointCount==0?named.GetBounds():named.PointCount==0?initial.GetBounds():
                    RectangleF.Union(initial.GetBounds(),named.GetBounds());
                // GDI+ matrices prepend by default, so each outline point is scaled by Size first,
                // then rotated by −Rotation, then translated.
                foreach(var o in s.Objects){var p=new GraphicsPath(FillMode.Winding);p.AddPolygon(SignObject.Outline(o.Shape));using(var m=new Matrix()){m.Translate((float)o.X,-(float)o.Y);m.Rotate((float)-o.Rotation);m.Scale((float)o.Size,(float)o.Size);p.Transform(m);}Objects.Add(p);full=RectangleF.Union(full,p.GetBounds());}
                InitialOrigin=new PointF((float)s.InitialX,-(float)s.InitialY);
                foreach(var paint in s.Paints){var p=new GraphicsPath(FillMode.Alternate);var origin=InitialOrigin;p.AddPolygon(paint.Polygon.Select(v=>new PointF(v.X+origin.X,v.Y+origin.Y)).ToArray());Paints.Add(p);}
                Bounds=full;
            }
            catch{named.Dispose();throw;}
            // Assigned only after every step succeeded, so the outer catch never sees a half-owned
            // path.
            Name=named;Initial=initial;
        }
        catch{initial.Dispose();throw;}
    }
    /// <summary>
    /// Builds the text outline at an em size of 100 with typographic spacing, so later scaling
    /// depends only on the measured bounds.
    /// </summary>
    static GraphicsPath Glyph(string value,string font,FontStyle style)
    {
        var p=new GraphicsPath(FillMode.Winding);
        try
        {
            using(var f=FindFont(font))using(StringFormat q=(StringFormat)StringFormat.GenericTypographic.Clone())
            {
                // Fall back to the regular style when the family lacks the requested one.
                if(!f.IsStyleAvailable(style))style=FontStyle.Regular;
                p.AddString(value,f,(int)style,100,PointF.Empty,q);
            }
            var b=p.GetBounds();
            // A bounds side under 0.1 units means nothing drawable came out, such as whitespace or
            // a missing glyph.
            if(b.Width<.1||b.Height<.1)throw new InvalidOperationException("O texto precisa conter caracteres visíveis.");
            return p;
        }
        catch{p.Dispose();throw;}
    }
    // Uses Segoe UI when the requested family is not installed.
    static FontFamily FindFont(string font)
    {
        try{return new FontFamily(font);}
        catch(ArgumentException){return new FontFamily("Segoe UI");}
    }
    static void Layout(GraphicsPath path,float sx,float sy,float x,float y)
    {
        RectangleF b=path.GetBounds();
        // Scales by (sx, sy) and moves the bounds center to (x, y): a point X maps to x + sx·(X −
        // centerX), and likewise for Y.
        using(var m=new Matrix(sx,0,0,sy,x-(b.Left+b.Width/2)*sx,y-(b.Top+b.Height/2)*sy))path.Transform(m);
    }
    public void Dispose(){Initial.Dispose();Name.Dispose();foreach(var o in Objects)o.Dispose();foreach(var p in Paints)p.Dispose();}
}

internal static class Lettering
{
    // Keep a one-millimeter floor where the name enters the initial, but never ask either solid to give up
    // more than that solid's own thickness.
    public static double MaximumInsertion(double initialDepth,double nameThickness,double floorGap)
    {
        // Example: a depth of 4, a floor gap of 0.2 and a name thickness of 2 give min(2.8, 1.4) =
        // 1.4.
        return Math.Max(0d,Math.Min(initialDepth-1-floorGap,nameThickness-.6));
    }
    public static List<Solid>Generate(LetteringSettings s)
    {
        if(s.InitialScale<=0||s.NameScale<=0)throw new InvalidOperationException("Use tamanhos maiores que zero para gerar a inicial e o nome.");
        if(s.NameRise<.6-1e-8)throw new InvalidOperationException("A espessura do nome deve superar a profundidade de encaixe em pelo menos 0,6 mm.");
        // The 1e-8 slack lets values that land exactly on the limit after floating-point rounding
        // still pass.
        if(s.Insertion+s.FloorGap>s.BaseDepth-1+1e-8)throw new InvalidOperationException("Deixe ao menos 1 mm de fundo na inicial. Reduza a profundidade do encaixe ou engrosse a inicial.");
        using(var art=new LetteringArt(s))
        {
            var b=art.Bounds;
            // The cell size grows so the longer side spans about 398 cells, but never drops below
            // 0.14. The margin in cells covers the clearance gap plus 7 spare cells. For example,
            // a width of 100 gives step ≈ 0.2513, and a gap of 0.2 gives a margin of 8.
            double step=Math.Max(.14,Math.Max(b.Width,b.Height)/398f),margin=7+Math.Ceiling(s.Gap/step);
            int w=(int)Math.Ceiling(b.Width/step)+(int)margin*2,h=(int)Math.Ceiling(b.Height/step)+(int)margin*2;
            // Grid origin: cell x counts right from left, and cell y counts up from the lowest
            // drawn point, flipping the GDI+ axis.
            double left=b.Left-margin*step,bottom=b.Bottom+margin*step;
            var i=Raster(art.Initial,w,h,step,left,bottom);
            var n=Raster(art.Name,w,h,step,left,bottom);
            // Counts initial, name and shared cells in one pass over the two equal-sized masks.
            int overlap=0,ia=0,na=0;for(int j=0;j<i.Data.Length;j++){if(i.Data[j])ia++;if(n.Data[j])na++;if(i.Data[j]&&n.Data[j])overlap++;}
            if(ia==0||na==0)throw new InvalidOperationException("Aumente o tamanho do letreiro ou a largura do nome.");
            // A real fit needs the name to overlap the initial by at least 4 cells or 2.5% of its
            // own area; 2000 name cells need 50.
            if(s.Insertion>0&&overlap<Math.Max(4,na*.025))throw new InvalidOperationException("O nome precisa cruzar a inicial para encaixar. Ajuste sua posição em X ou Y.");
            double reach=Math.Max(5,s.Gap/step+3);
            ContourDistance initialFace=VectorDistance(art.Initial,w,h,step,left,bottom,reach);
            ContourDistance nameFace=VectorDistance(art.Name,w,h,step,left,bottom,reach);
            var objectFaces=art.Objects.Select(o=>VectorDistance(o,w,h,step,left,bottom,reach)).ToList();
            var paintFaces=art.Paints.Select(o=>VectorDistance(o,w,h,step,left,bottom,reach)).ToList();
            // Separate parts of the initial are joined to the main body by narrow bridges.
            var initialLinks=FindBridges(i);
            // The bridge radius is at least 1.05 cells, or one unit when cells are smaller than
            // that.
            double initialRadius=Math.Max(1.05,1/step);
            Func<double,double,double>initialBack=(x,y)=>WithBridges(initialFace.At(x,y),initialLinks,initialRadius,x,y);
            // Every length from here on is in grid cells, so each one is divided by step.
            double baseDepth=s.BaseDepth/step,insertion=s.Insertion/step,total=(s.NameRise+s.Insertion)/step,floor=s.FloorGap/step,clearance=s.Gap/step;
            // Clamped the same way as MaximumInsertion, then converted to cells.
            double objectInsertion=Math.Max(0,Math.Min(s.ObjectInsertion,Math.Min(s.BaseDepth-1-s.FloorGap,s.ObjectThickness-.6)))/step;
            double objectTotal=Math.Max(.6,s.ObjectThickness)/step;
            double paintDepth=paintFaces.Count>0?Math.Max(.2,Math.Min(s.PaintDepth,s.BaseDepth-1))/step:0;
            // Pockets are the name and object shapes grown by the clearance; −1e9 stands for
            // "nothing" when the name is not inserted.
            Func<double,double,double>pockets=(x,y)=>{double p=insertion>0?nameFace.At(x,y)+clearance:-1e9;if(objectInsertion>0)foreach(var o in objectFaces)p=Math.Max(p,o.At(x,y)+clearance);return p;};
            // Paint k takes the part of its polygon that lies inside the initial. Any later paint
            // that covers the same place removes it, and pockets remove it as well.
            Func<int,double,double,double>paintArea=(k,x,y)=>
            {
                double a=Math.Min(paintFaces[k].At(x,y),initialFace.At(x,y));
                for(int j=k+1;j<paintFaces.Count;j++)a=Math.Min(a,-paintFaces[j].At(x,y));
                return Math.Min(a,-pockets(x,y));
            };
            var baseSolid=new Solid("inicial",w,h,(int)Math.Ceiling(baseDepth)+1,step){PreviewZ=s.InitialZ};
            baseSolid.Surface=(x,y,z)=>{
                double area=Math.Min(initialFace.At(x,y),Math.Min(z,baseDepth-z));
                // A thinner backing layer is added, up to 45% of the base depth or 1.6 units. Its
                // outline includes the bridges, which join separate parts of the initial from
                // below.
                double initialArea=Math.Min(initialBack(x,y),Math.Min(z,Math.Min(baseDepth*.45,1.6/step)-z));
                area=Math.Max(area,initialArea);
                // The −2 cell slack keeps the pocket boundary in range even where the field is
                // evaluated slightly below the cut depth.
                if(paintDepth>0&&z>baseDepth-paintDepth-2)
                {
                    double limit=-1e9;
                    for(int k=0;k<paintFaces.Count;k++)
                        limit=Math.Max(limit,paintFaces[k].At(x,y));
                    double painted=Math.Min(limit,-pockets(x,y));
                    area=Math.Min(area,-Math.Min(painted,z-(baseDepth-paintDepth)));
                }
                // Cuts the name pocket insertion + floor deep from the top face, so the name rests
                // insertion deep and leaves the floor gap underneath.
                if(insertion>0&&z>=baseDepth-insertion-floor-2)
                    area=Math.Min(area,-Math.Min(nameFace.At(x,y)+clearance,z-(baseDepth-insertion-floor)));
                if(objectInsertion>0&&z>=baseDepth-objectInsertion-floor-2)
                    foreach(var o in objectFaces)area=Math.Min(area,-Math.Min(o.At(x,y)+clearance,z-(baseDepth-objectInsertion-floor)));
                return area;
            };
            // The preview places the name's underside at the pocket depth, raised by NameLift.
            var nameSolid=new Solid("nome",w,h,(int)Math.Ceiling(total)+1,step){PreviewZ=s.InitialZ+s.BaseDepth-s.Insertion+s.NameLift};
            nameSolid.Surface=(x,y,z)=>Math.Min(nameFace.At(x,y),Math.Min(z,total-z));
            // The exact mesh uses thickness in units, not cells, together with the name's
            // flattened contour segments.
            nameSolid.ExactMesh=()=>VectorPrism.Build(nameSolid,s.NameRise+s.Insertion,nameFace.Segments);
            baseSolid.RequireCutSamples();
            nameSolid.RequireCutSamples();
            var pieces=new List<Solid>{baseSolid,nameSolid};
            for(int k=0;k<objectFaces.Count;k++)
            {
                var face=objectFaces[k];
                // The piece name carries the index and the color text without its first character.
                var piece=new Solid("objeto"+(k+1)+"-"+SignPaint.ColorText(s.Objects[k].Color).Substring(1),w,h,(int)Math.Ceiling(objectTotal)+1,step);
                piece.PreviewZ=s.InitialZ+s.BaseDepth-objectInsertion*step;
                piece.Surface=(x,y,z)=>Math.Min(face.At(x,y),Math.Min(z,objectTotal-z));
                piece.ExactMesh=()=>VectorPrism.Build(piece,objectTotal*step,face.Segments);
                piece.RequireCutSamples();
                pieces.Add(piece);
            }
            for(int k=0;k<paintFaces.Count;k++)
            {
                int index=k;
                var paint=new Solid("pintura"+(k+1)+"-"+SignPaint.ColorText(s.Paints[k].Color).Substring(1),w,h,(int)Math.Ceiling(paintDepth)+1,step);
                paint.PreviewZ=s.InitialZ+s.BaseDepth-paintDepth*step;
                paint.Surface=(x,y,z)=>Math.Min(paintArea(index,x,y),Math.Min(z,paintDepth-z));
                paint.RequireCutSamples();
                bool visible=false;
                // Samples every other cell and keeps the paint only if some sample lies more than
                // half a cell inside its final area.
                for(int y=0;y<h&&!visible;y+=2)for(int x=0;x<w;x+=2)if(paintArea(index,x+.5,y+.5)>.5){visible=true;break;}
                if(visible)pieces.Add(paint);
            }
            return pieces;
        }
    }
    struct Bridge{public readonly ContourPoint A,B;public Bridge(ContourPoint a,ContourPoint b){A=a;B=b;}
        /// <summary>
        /// Distance from a point to segment AB. The projection is clamped to the segment ends, and
        /// the 1e-8 floor handles A equal to B.
        /// </summary>
        public double Distance(double x,double y){double dx=B.X-A.X,dy=B.Y-A.Y,px=x-A.X,py=y-A.Y;double t=Math.Max(0,Math.Min(1,(px*dx+py*dy)/Math.Max(1e-8,dx*dx+dy*dy)));return Math.Sqrt((px-t*dx)*(px-t*dx)+(py-t*dy)*(py-t*dy));}}
    static double WithBridges(double field,List<Bridge>links,double radius,double x,double y)
    {
        foreach(var s in links)
        {
            // Skips any bridge whose box, padded by the radius plus 2, does not contain the point.
            if(x<Math.Min(s.A.X,s.B.X)-radius-2||x>Math.Max(s.A.X,s.B.X)+radius+2||y<Math.Min(s.A.Y,s.B.Y)-radius-2||y>Math.Max(s.A.Y,s.B.Y)+radius+2)continue;
            // Unions the field with a capsule of the given radius around the bridge.
            field=Math.Max(field,radius-s.Distance(x,y));
        }
        return field;
    }
    static ContourDistance VectorDistance(GraphicsPath source,int w,int h,double step,double left,double bottom,double reach)
    {
        var contours=new List<ContourPoint[]>();
        using(var path=(GraphicsPath)source.Clone())
        {
            // The 0.018 flattening tolerance turns curves into short line segments before the
            // distance field is built.
            path.Flatten(null,.018f);
            var points=path.PathPoints;
            var types=path.PathTypes;
            var current=new List<ContourPoint>();
            for(int i=0;i<points.Length;i++)
            {
                // A point type whose low three bits are 0 starts a new figure; figures with fewer
                // than 3 points are dropped.
                if((types[i]&7)==0&&current.Count>0){if(current.Count>=3)contours.Add(current.ToArray());current.Clear();}
                // Uses the same cell mapping as Raster, so field and mask coordinates agree.
                current.Add(new ContourPoint((points[i].X-left)/step,(bottom-points[i].Y)/step));
            }
            if(current.Count>=3)contours.Add(current.ToArray());
        }
        return new ContourDistance(w,h,contours,reach,3,true);
    }
    static Mask Raster(GraphicsPath path,int w,int h,double step,double left,double bottom)
    {
        var m=new Mask(w,h);
        // The matrix maps design units to pixels and flips y, matching the grid origin chosen in
        // Generate.
        using(var img=new Bitmap(w,h))using(var g=Graphics.FromImage(img))using(var t=new Matrix((float)(1/step),0,0,(float)(-1/step),(float)(-left/step),(float)(bottom/step)))
        {
            g.Clear(Color.White);g.SmoothingMode=SmoothingMode.AntiAlias;g.Transform=t;g.FillPath(Brushes.Black,path);
            // An anti-aliased pixel counts as inside when its red channel is below 150.
            for(int y=0;y<h;y++)for(int x=0;x<w;x++)m.Data[y*w+x]=img.GetPixel(x,y).R<150;
        }
        return m;
    }
    /// <summary>
    /// Joins all mask components with the shortest straight links, growing one connected set
    /// greedily, much like Prim's algorithm.
    /// </summary>
    static List<Bridge>FindBridges(Mask mask)
    {
        var links=new List<Bridge>();
        var parts=mask.Components();
        if(parts.Count<2)return links;
        // Keeps only boundary cells, those with an unset 4-neighbor, and then every second one to
        // halve the pair search.
        var contours=parts.Select(delegate(List<int>points){return points.Where(delegate(int i){int x=i%mask.W,y=i/mask.W;return !mask.At(x-1,y)||!mask.At(x+1,y)||!mask.At(x,y-1)||!mask.At(x,y+1);}).Where((p,i)=>i%2==0).ToArray();}).ToList();
        var main=new List<int>(contours[0]);contours.RemoveAt(0);
        while(contours.Count>0)
        {
            int best=int.MaxValue,bestWith=0,a=0,b=0;
            // Searches all remaining boundary cells against the merged set by squared distance;
            // the first closest pair found wins ties.
            for(int j=0;j<contours.Count;j++)foreach(int i in contours[j])
            {int ax=i%mask.W,ay=i/mask.W;foreach(int t in main)
            {int dx=ax-t%mask.W,dy=ay-t/mask.W,d=dx*dx+dy*dy;if(d<best){best=d;bestWith=j;a=t;b=i;}}}
            // Bridge ends sit at cell centers, hence the +0.5.
            links.Add(new Bridge(new ContourPoint(a%mask.W+.5,a/mask.W+.5),new ContourPoint(b%mask.W+.5,b/mask.W+.5)));
            main.AddRange(contours[bestWith]);contours.RemoveAt(bestWith);
        }
        return links;
    }
}
}
