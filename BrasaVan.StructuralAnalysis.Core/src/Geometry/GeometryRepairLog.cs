/*
 * Collects gap measurements from geometry healing passes and a histogram of nearest-neighbour
 * distances, then writes both as one log line. Record groups gaps by pass name, Passes summarises
 * each group, MeasureNearestNeighbours replaces the histogram and its edges, and Format reads both
 * state sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace BrasaVan.StructuralAnalysis.Core.Geometry { public sealed class GeometryRepairLog { public static readonly double[] DefaultEdgesM = new[]{0.005,0.01,0.025,0.05,0.075,0.100,0.150,0.300}; private readonly Dictionary<string,KeyValuePair<double,List<double>>> _passes=new(); public int[] NearestNeighbourBins{get;private set;}=new int[DefaultEdgesM.Length+1]; private double[] _edges=DefaultEdgesM;
 public sealed class PassSummary{public string Name{get;set;}="";public double ToleranceM{get;set;}public double MedianGapM{get;set;}public double MaxGapM{get;set;}public int Count{get;set;}}
 /// <summary>
 /// The tolerance comes from the first call for a pass name; later values for that pass are
 /// ignored.
 /// </summary>
 public void Record(string pass,double toleranceM,double gapM){if(!_passes.TryGetValue(pass,out var entry)){entry=new(toleranceM,new());_passes[pass]=entry;}entry.Value.Add(gapM);}
 /// <summary>
 /// For an even count the median is the upper middle value: four gaps use index 2, the third
 /// smallest.
 /// </summary>
 public IReadOnlyList<PassSummary> Passes()=>_passes.Select(kv=>{var g=kv.Value.Value.OrderBy(x=>x).ToList();return new PassSummary{Name=kv.Key,ToleranceM=kv.Value.Key,Count=g.Count,MedianGapM=g.Count==0?0:g[g.Count/2],MaxGapM=g.Count==0?0:g[g.Count-1]};}).ToList();
 /// <summary>
 /// Cells are as wide as the largest edge, so the 27 surrounding cells hold every neighbour closer
 /// than that edge. A point with none stays at MaxValue and falls in the last bin. A distance of
 /// 0.012 m lands in bin 2, the first edge above it.
 /// </summary>
 public void MeasureNearestNeighbours(IReadOnlyList<(double X,double Y,double Z)> points,double[]? edgesM=null){var edges=edgesM??DefaultEdgesM;var bins=new int[edges.Length+1];var cell=edges[edges.Length-1];var grid=new Dictionary<long,List<int>>();for(int i=0;i<points.Count;i++){var (x,y,z)=points[i];var key=Key((int)Math.Floor(x/cell),(int)Math.Floor(y/cell),(int)Math.Floor(z/cell));if(!grid.TryGetValue(key,out var bucket))grid[key]=bucket=new();bucket.Add(i);}for(int i=0;i<points.Count;i++){var (x,y,z)=points[i];int ix=(int)Math.Floor(x/cell),iy=(int)Math.Floor(y/cell),iz=(int)Math.Floor(z/cell);double best=double.MaxValue;for(int dx=-1;dx<=1;dx++)for(int dy=-1;dy<=1;dy++)for(int dz=-1;dz<=1;dz++){if(!grid.TryGetValue(Key(ix+dx,iy+dy,iz+dz),out var bucket))continue;foreach(var j in bucket){if(j==i)continue;var other=points[j];var d=Math.Sqrt((x-other.X)*(x-other.X)+(y-other.Y)*(y-other.Y)+(z-other.Z)*(z-other.Z));if(d<best)best=d;}}int bin=edges.Length;for(int b=0;b<edges.Length;b++) if(best<edges[b]){bin=b;break;}bins[bin]++;}NearestNeighbourBins=bins;_edges=edges;}
 public string Format(){var sb=new StringBuilder();foreach(var p in Passes())sb.Append(FormattableString.Invariant($"{p.Name}[tol={p.ToleranceM*1000:F0}mm n={p.Count} median={p.MedianGapM*1000:F1}mm max={p.MaxGapM*1000:F1}mm] "));sb.Append("nearest-node distance bins (mm): ");for(int b=0;b<NearestNeighbourBins.Length;b++){string label=b<_edges.Length?FormattableString.Invariant($"<{_edges[b]*1000:F0}"):FormattableString.Invariant($">={_edges[_edges.Length-1]*1000:F0}");sb.Append(label).Append(':').Append(NearestNeighbourBins[b]).Append(' ');}return sb.ToString().TrimEnd();}
 /// <summary>
 /// A hash collision only adds candidates to a bucket, and their distances are still computed
 /// exactly.
 /// </summary>
 internal static long Key(int ix,int iy,int iz)=>(long)ix*73856093L^(long)iy*19349663L^(long)iz*83492791L;
}}
