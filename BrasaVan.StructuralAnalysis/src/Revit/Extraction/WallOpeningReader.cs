using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Serilog;

namespace BrasaVan.StructuralAnalysis.Revit.Extraction
{
    /// <summary>
    /// 벽 개구부 정보 (u, v 좌표)
    /// </summary>
    public sealed class WallOpening
    {
        /// <summary>벽 시작점으로부터 개구부 좌측 경계 거리 (m)</summary>
        public double ULeft { get; set; }

        /// <summary>벽 시작점으로부터 개구부 우측 경계 거리 (m)</summary>
        public double URight { get; set; }

        /// <summary>개구부 하단 높이 (m, 절대 좌표)</summary>
        public double VBase { get; set; }

        /// <summary>개구부 상단 높이 (m, 절대 좌표)</summary>
        public double VTop { get; set; }

        /// <summary>
        /// 생성자
        /// </summary>
        public WallOpening(double ul, double ur, double vb, double vt)
        {
            ULeft = ul;
            URight = ur;
            VBase = vb;
            VTop = vt;
        }
    }

    /// <summary>
    /// 벽 내부의 개구부(창문, 문 등)를 읽는 유틸리티
    /// </summary>
    public static class WallOpeningReader
    {
        /// <summary>
        /// 벽 요소에서 개구부 정보를 추출합니다.
        /// 문, 창문(OST_Doors, OST_Windows) 및 Opening 요소들을 찾습니다.
        /// </summary>
        /// <param name="wall">분석 대상 벽</param>
        /// <param name="p0">벽 시작점</param>
        /// <param name="p1">벽 끝점</param>
        /// <param name="wallBaseZ">벽 하단 높이</param>
        /// <param name="wallTopZ">벽 상단 높이</param>
        /// <returns>개구부 정보 리스트</returns>
        public static List<WallOpening> GetOpenings(
            Wall wall,
            XYZ p0,
            XYZ p1,
            double wallBaseZ,
            double wallTopZ)
        {
            var openings = new List<WallOpening>();

            try
            {
                var doc = wall.Document;

                // 벽 방향 벡터 계산
                double dx = p1.X - p0.X;
                double dy = p1.Y - p0.Y;
                double wallLength = Math.Sqrt(dx * dx + dy * dy);

                // A zero-length wall would make the unit-vector division below produce NaN or
                // infinity, so an empty list is returned instead.
                if (wallLength < 1e-6)
                {
                    return openings;
                }

                // 단위 벡터
                double ux = dx / wallLength;
                double uy = dy / wallLength;

                // 벽에 종속된 개구부 요소들 찾기
                // OST_Doors와 OST_Windows는 벽의 개구부를 나타냄
                var filter = new LogicalOrFilter(new List<ElementFilter>
                {
                    new ElementCategoryFilter(BuiltInCategory.OST_Doors),
                    new ElementCategoryFilter(BuiltInCategory.OST_Windows)
                });

                var dependentElements = wall.GetDependentElements(filter);

                // 추가: Opening 클래스로도 찾기
                var openingFilter = new ElementClassFilter(typeof(Opening));
                var openingElements = wall.GetDependentElements(openingFilter);

                // 두 결과 합치기
                var allElements = new HashSet<ElementId>(dependentElements);
                foreach (var elem in openingElements)
                {
                    allElements.Add(elem);
                }

                // 각 개구부 요소의 경계 박스 찾기
                foreach (var elemId in allElements)
                {
                    var elem = doc.GetElement(elemId);
                    if (elem == null)
                        continue;

                    // A null view gives the model bounding box. Elements that have no geometry
                    // return null and are skipped.
                    var bbox = elem.get_BoundingBox(null);
                    if (bbox == null)
                        continue;

                    // 바운딩 박스의 4개 모서리를 u, v 좌표로 변환
                    var corners = new[]
                    {
                        (X: bbox.Min.X, Y: bbox.Min.Y),  // 좌하
                        (X: bbox.Max.X, Y: bbox.Min.Y),  // 우하
                        (X: bbox.Max.X, Y: bbox.Max.Y),  // 우상
                        (X: bbox.Min.X, Y: bbox.Max.Y)   // 좌상
                    };

                    // u, v 좌표로 변환
                    var uvs = new List<double>();
                    var geom = elem.get_Geometry(new Options());
                    if (geom != null)
                        CollectU(geom, p0, ux, uy, uvs);
                    if (uvs.Count == 0 && elem is Opening op && op.IsRectBoundary && op.BoundaryRect != null)
                    {
                        foreach (var pt in op.BoundaryRect)
                            uvs.Add((pt.X - p0.X) * ux + (pt.Y - p0.Y) * uy);
                    }
                    if (uvs.Count == 0)
                    {
                        uvs = corners
                            .Select(c => (c.X - p0.X) * ux + (c.Y - p0.Y) * uy)
                            .ToList();
                    }

                    // The element's geometry vertices are projected onto the wall direction. The
                    // axis-aligned box corners are used only when no geometry is found; on a 45°
                    // wall, a 1×1 box spans √2 along u, wider than the opening itself.
                    double u_min = uvs.Min();
                    double u_max = uvs.Max();

                    // u_min을 벽 시작점(0)보다 작지 않도록 클램핑
                    u_min = Math.Max(0, u_min);
                    // Each end is clamped separately. An opening lying wholly past the wall ends
                    // up with u_max below u_min, and the size check below then drops it.
                    u_max = Math.Min(wallLength, u_max);

                    // The 0.1 limit is in the same units as p0 and p1, with no conversion. It also
                    // rejects negative spans left by the clamping.
                    if (u_max - u_min < 0.1)
                    {
                        // 개구부가 너무 작으면 스킵
                        continue;
                    }

                    // v 범위: 벽 높이와 개구부 높이 중 작은 값
                    double v_base = Math.Max(wallBaseZ, bbox.Min.Z);
                    double v_top = Math.Min(wallTopZ, bbox.Max.Z);

                    if (v_top - v_base < 0.1)
                    {
                        continue;
                    }

                    openings.Add(new WallOpening(u_min, u_max, v_base, v_top));
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only at Debug level. Openings added before the exception are
                // still returned.
                Log.Debug(ex, "WallOpeningReader.GetOpenings failed");
            }

            return openings;
        }

        private static void CollectU(GeometryElement geom, XYZ p0, double ux, double uy, List<double> us)
        {
            foreach (var obj in geom)
            {
                if (obj is Solid solid)
                {
                    foreach (Edge edge in solid.Edges)
                        foreach (var pt in edge.Tessellate())
                            us.Add((pt.X - p0.X) * ux + (pt.Y - p0.Y) * uy);
                }
                else if (obj is GeometryInstance gi)
                {
                    var inst = gi.GetInstanceGeometry();
                    if (inst != null)
                        CollectU(inst, p0, ux, uy, us);
                }
            }
        }
    }
}
