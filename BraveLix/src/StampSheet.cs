/*
 * Labels connected ink pixels, keeps components large and tall enough to be marks, merges mark
 * boxes that nest inside each other, then attaches leftover pieces to the mark they sit nearest
 * vertically. The boxes return in reading order: rows grouped by vertical centre, each sorted left
 * to right.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BraveLix {
  // Recovers the printed-sheet grid from a camera photo by finding the black
  // identification marks. A mark can break into pieces, so smaller components
  // are folded back into the nearest full-height mark.
  internal static class StampSheet {
    internal const int Limit = 30;
    internal static Rectangle[] Find(byte[] pixels, int w, int h) {
      var ink = PhotoConversion.Convert(pixels, w, h, 14, PhotoConversion.Artwork, 50, 140, false);
      var seen = new bool[pixels.Length];
      var comps = new List<Tuple<Rectangle, int>>();
      for (int start = 0; start < seen.Length; start++) {
        if (seen[start] || !ink.Data[start]) continue;
        // The list is scanned by index, so each ink pixel joins the component once through its
        // eight neighbours.
        var stack = new List<int>{start}; seen[start]=true;
        int left=start%w,right=left,top=start/w,bottom=top;
        for (int q=0;q<stack.Count;q++){
          int n=stack[q],x=n%w,y=n/w;
          left=Math.Min(left,x);right=Math.Max(right,x);top=Math.Min(top,y);bottom=Math.Max(bottom,y);
          for(int yy=Math.Max(0,y-1);yy<=Math.Min(h-1,y+1);yy++)
          for(int xx=Math.Max(0,x-1);xx<=Math.Min(w-1,x+1);xx++){int m=yy*w+xx;if(!seen[m]&&ink.Data[m]){seen[m]=true;stack.Add(m);}}
        }
        if (stack.Count < 4) continue;
        comps.Add(Tuple.Create(Rectangle.FromLTRB(left,top,right+1,bottom+1),stack.Count));
      }
      // Fewer than two components cannot establish a grid, so none is invented.
      if (comps.Count < 2) return new Rectangle[0];
      int largest=comps.Max(m=>m.Item2), tallest=comps.Max(m=>m.Item1.Height);
      // If the largest component has 500 pixels and the tallest is 40 high, a mark needs at least
      // 50 pixels and a height of 16.
      var marks=comps.Where(m=>m.Item2>=Math.Max(12.0,largest*.10)&&m.Item1.Height>=tallest*.38).ToList();
      var bounds=marks.Select(m=>m.Item1).ToList(); bool merged=true;
      while(merged){merged=false;
        // After each merge the scan restarts, repeating until no inflated box contains another.
        for(int i=0;i<bounds.Count&&!merged;i++) for(int j=0;j<bounds.Count;j++) if(i!=j&&Rectangle.Inflate(bounds[i],3,3).Contains(bounds[j])){bounds[i]=Rectangle.Union(bounds[i],bounds[j]);bounds.RemoveAt(j);merged=true;break;}
      }
      var result=bounds.ToArray();
      if(result.Length<2)return new Rectangle[0];
      foreach(var piece in comps.Except(marks)){
        var mark=piece.Item1;
        // Candidates overlap the piece horizontally within 2 pixels and are ranked by the distance
        // between vertical centres, compared as doubled sums.
        int host=Enumerable.Range(0,result.Length).Where(k=>mark.Right>=result[k].Left-2&&!(mark.Left>result[k].Right+2)).OrderBy(k=>Math.Abs(mark.Top+mark.Bottom-(result[k].Top+result[k].Bottom))).DefaultIfEmpty(-1).First();
        if(host>=0&&Math.Max(result[host].Top-mark.Bottom,mark.Top-result[host].Bottom)<tallest*.35)result[host]=Rectangle.Union(result[host],mark);
      }
      int band=Math.Max(4,tallest/2);
      var rows=result.OrderBy(r=>r.Top+r.Height/2).ToList();
      var ordered=new List<Rectangle>();
      while(rows.Count>0){
        // With band 20 and centres 100, 112 and 130, the first two form a row and 130 starts the
        // next.
        int rowEnd=rows[0].Top+rows[0].Height/2+band;
        var row=rows.TakeWhile(r=>r.Top+r.Height/2<=rowEnd).ToArray();
        ordered.AddRange(row.OrderBy(r=>r.Left));
        rows.RemoveRange(0,row.Length);
      }
      return ordered.ToArray();
    }
  }
}
