/*
 * Turns a 2D ink mask into printable voxel solids: a mold form or silicone box, a cutter with an
 * optional ejector, or a round stamp with handle and raised design. Each generator crops the ink's
 * bounding box, resamples it at a chosen cell size into a padded Mask, traces outlines into
 * contour distance fields, and attaches a Surface function whose value, in cell units, is positive
 * inside the part; shapes are joined with Math.Max and intersected or cut with Math.Min. Only
 * Stamp also fills Cells directly, by stacking layer masks. Split fills Cells from Surface first
 * when needsCutSamples is set, then cuts the solid in two and can add a pin and socket; Components
 * slices a stamp into three stacked parts at HandleTop and BaseTop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraveLix
{
    /// <summary>
    /// A grid of W×H×D boolean cells of edge length Step, paired with an optional continuous
    /// Surface field that can be sampled into those cells later.
    /// </summary>
    internal sealed class Solid
    {
        public string Name { get; internal set; }
        /// <summary>
        /// Handle style number that selects the ReferenceHandle branch of the grip profile in
        /// Stamp.
        /// </summary>
        public const int ReferenceHandle = 14;
        public readonly int W, H, D;
        /// <summary>
        /// Physical size of one cell; the generators divide every millimetre-like input by it to
        /// work in cell units.
        /// </summary>
        public readonly double Step;
        /// <summary>
        /// Flattened with x fastest, then y, then z, so index = (z * H + y) * W + x; a whole z
        /// slice is W*H consecutive entries.
        /// </summary>
        public readonly bool[] Cells;
        /// <summary>
        /// Takes continuous cell coordinates and returns a signed value in cells;
        /// SampleSurfaceCells marks a cell solid when the value at its centre is above zero.
        /// </summary>
        public Func<double, double, double, double> Surface;
        /// <summary>
        /// Layer boundaries set by Stamp: the handle fills z below HandleTop, the base disc fills
        /// HandleTop to BaseTop, and the raised design fills BaseTop to D; Components refuses to
        /// run while HandleTop is zero.
        /// </summary>
        public int HandleTop, BaseTop;
        public double PreviewZ;
        /// <summary>
        /// Size of the design in physical units after Stamp's scaling, computed as scaled ink
        /// extent times Step.
        /// </summary>
        public double DesignWidth, DesignLength;
        public Func<Mesh> ExactMesh;
        /// <summary>
        /// When set, Split evaluates Surface into Cells before cutting; it is cleared afterwards,
        /// so sampling runs at most once per instance.
        /// </summary>
        private bool needsCutSamples;

        public void RequireCutSamples()
        {
            needsCutSamples = true;
        }

        /// <summary>
        /// Cells starts all false; the generators here leave it empty and describe the shape
        /// through Surface instead, except Stamp, which fills it layer by layer.
        /// </summary>
        public Solid(string name, int w, int h, int d, double step)
        {
            Name = name;
            W = w;
            H = h;
            D = d;
            Step = step;
            Cells = new bool[w * h * d];
        }

        public bool At(int x, int y, int z)
        {
            // Coordinates outside the grid read as empty, so neighbour probes at the border (as in
            // Split's pin search) need no separate range checks.
            return x >= 0 && x < W && y >= 0 && y < H && z >= 0 && z < D && Cells[(z * H + y) * W + x];
        }

        public void Set(int x, int y, int z, bool value)
        {
            // Has no range check, so callers must pass coordinates inside the grid.
            Cells[(z * H + y) * W + x] = value;
        }

        /// <summary>
        /// Copies one mask into each z slice from `from` up to, but not including, `to`; the mask
        /// must be W×H so that each copy fills exactly one slice.
        /// </summary>
        public void Layer(Mask mask, int from, int to)
        {
            for (int z = from; z < to; z++)
            {
                mask.Data.CopyTo(Cells, z * W * H);
            }
        }

        public static Solid GenerateMold(Mask design, double width, double floor, double depth, double wall, double lineSmoothing, MoldOptions options)
        {
            options = options ?? new MoldOptions();
            // Indices of every inked pixel; fewer than four is treated as an empty drawing.
            var ink = Enumerable.Range(0, design.Data.Length).Where(i => design.Data[i]).ToArray();
            if (ink.Length < 4) throw new InvalidOperationException("O desenho precisa de traços visíveis.");
            int left = ink.Min(i => i % design.W), right = ink.Max(i => i % design.W), top = ink.Min(i => i / design.W), bottom = ink.Max(i => i / design.W);
            // Physical units per design pixel, chosen so the ink's bounding width equals the
            // requested width.
            double scale = width / (right - left + 1);
            if ((bottom - top + 1) * scale > 600) throw new InvalidOperationException("O objeto ficaria alto demais. Reduza a largura.");
            // Cell size is at least 0.18, never finer than one design pixel, and coarse enough
            // that the longer side spans about 260 cells. Example: width 50 over 200×100 ink
            // pixels gives scale 0.25 and 50/260 ≈ 0.192, so step = 0.25 and the grid is 200×100
            // cells.
            double step = Math.Max(0.18, Math.Max(scale, Math.Max(width, (bottom - top + 1) * scale) / 260));
            int nx = Math.Max(1, (int)Math.Round((right - left + 1) * scale / step)), ny = Math.Max(1, (int)Math.Round((bottom - top + 1) * scale / step));
            // The wall is at least 1.5 cells thick, and the border pad leaves six spare cells
            // beyond the wall so distance fields never run off the grid.
            double wallCells = Math.Max(1.5, wall / step), pad = (int)Math.Ceiling(wallCells) + 6;
            Mask shape = new Mask(nx + 2 * (int)pad, ny + 2 * (int)pad);
            var coverage = design.Coverage(1);
            for (int y = 0; y < ny; y++) for (int x = 0; x < nx; x++)
            {
                // Maps each cell centre back to a design pixel; y runs upward from the bottom ink
                // row, so the mask is flipped vertically relative to the image.
                double sx = left + (x + 0.5) * (right - left + 1) / nx - 0.5, sy = bottom + 0.5 - (y + 0.5) * (bottom - top + 1) / ny;
                shape.Data[(y + (int)pad) * shape.W + x + (int)pad] = Mask.Sample(coverage, design.W, design.H, sx, sy) > 0.3;
            }
            shape.JoinDiagonals();
            // Closing radius of about 0.9 units, kept between 2 and 5 cells.
            int fillRadius = Math.Max(2, Math.Min(5, (int)Math.Round(0.9 / step)));
            // Offsets by fillRadius, fills, and offsets back by the same radius, giving one solid
            // silhouette whose outer outline is traced below.
            var mass = shape.Offset(fillRadius).Fill().Offset(-fillRadius);
            mass.KeepLargest(); mass.JoinDiagonals();
            if (!mass.Data.Any(v => v)) throw new InvalidOperationException("Use um desenho com contorno externo fechado para gerar a forma.");
            // Smoothing mixes the option value with lineSmoothing scaled by step/scale, which is
            // design pixels per cell, so coarser grids are smoothed more in pixel terms.
            var external = Contours.Trace(mass, options.Smoothing + lineSmoothing * step * 0.25 / scale);
            if (external.Count == 0) throw new InvalidOperationException("Use um desenho com contorno externo fechado para gerar a forma.");
            // Gap between the part and the silicone box wall, in cells and at least one; zero for
            // a plain form.
            double basePad = options.Silicone ? Math.Max(1, options.SiliconeGap / step) : 0;
            if (options.Silicone)
            {
                // Enlarges both grids by the gap on every side, copying the old content into the
                // centre, and retraces the outline so its coordinates match the larger grid used
                // by ContourDistance below.
                int moldPad = (int)Math.Ceiling(basePad);
                var bigger = new Mask(shape.W + 2 * moldPad, shape.H + 2 * moldPad);
                for (int y = 0; y < shape.H; y++) for (int x = 0; x < shape.W; x++) bigger.Data[(y + moldPad) * bigger.W + x + moldPad] = shape.Data[y * shape.W + x];
                var biggerMass = new Mask(bigger.W, bigger.H);
                for (int y = 0; y < shape.H; y++) for (int x = 0; x < shape.W; x++) biggerMass.Data[(y + moldPad) * bigger.W + x + moldPad] = mass.Data[y * shape.W + x];
                shape = bigger; mass = biggerMass;
                external = Contours.Trace(mass, options.Smoothing + lineSmoothing * step * 0.25 / scale);
            }
            // Distance window wide enough to cover the wall plus gap with a four-cell margin.
            var contour = new ContourDistance(shape.W, shape.H, external, wallCells + basePad + 4, options.Silicone && wallCells + basePad > 26 ? 1 : 2);
            // Chamfer distance of each inside cell from the silhouette edge; deepest is at least 1
            // so the dome's normalisation never divides by zero.
            var silhouette = mass.Chamfer(); double deepest = Math.Max(1, silhouette.Max());
            int floorCells = Math.Max(2, (int)Math.Round(floor / step)), depthCells = Math.Max(2, (int)Math.Round(depth / step)), total = floorCells + depthCells;
            // Draft becomes inward run per layer: the angle is clamped to 0–25 degrees, so 10
            // degrees gives tan ≈ 0.176 cells per layer; other profiles get no draft.
            double draft = options.Profile == MoldOptions.Draft ? Math.Tan(Math.Max(0, Math.Min(25, options.DraftAngle)) * Math.PI / 180) : 0;
            ContourDistance detail = null;
            // Detail depth is capped one cell short of the cavity depth, so the detail never
            // removes the whole cavity.
            double detailCells = options.DetailDepth > 0 ? Math.Min(options.DetailDepth / step, depthCells - 1) : 0;
            if (detailCells > 0)
            {
                var innerLoops = Contours.Trace(shape.InteriorInk(silhouette), options.Smoothing);
                if (innerLoops.Count > 0) detail = new ContourDistance(shape.W, shape.H, innerLoops, 4, 2);
            }
            // Picks the deepest silhouette cell, keeping the first one on ties because the
            // comparison is strict; the wick is centred there plus the user offset.
            int seed = 0; for (int i = 1; i < silhouette.Length; i++) if (silhouette[i] > silhouette[seed]) seed = i;
            // Wick radius is at least 0.6 cells when enabled and zero otherwise, which turns off
            // both wick branches below.
            double wx = seed % shape.W + 0.5 + options.WickX / step, wy = seed / shape.W + 0.5 + options.WickY / step, wickRadius = options.Wick ? Math.Max(0.6, options.WickDiameter / (2 * step)) : 0;
            if (options.Silicone)
            {
                // The box rises above floor and cavity by the silicone cover thickness, at least
                // one cell.
                int boxCovered = Math.Max(1, (int)Math.Round(options.SiliconeCover / step)), boxTop = floorCells + depthCells + boxCovered;
                var box = new Solid("caixa_silicone", shape.W, shape.H, boxTop, step);
                double outer = basePad + wallCells;
                // Union of three parts: a floor slab reaching outer cells beyond the outline, a
                // ring wall from basePad to outer cells outside the outline at full box height,
                // and a positive copy of the part standing on the floor from one cell below its
                // top.
                box.Surface = (x, y, z) =>
                {
                    double value = contour.At(x, y);
                    double baseDistance = Math.Min(value + outer, Math.Min(z, floorCells - z));
                    double moldDistance = Math.Min(Math.Min(value + outer, -(value + basePad)), Math.Min(z, boxTop - z));
                    double height = z - floorCells, localDepth = depthCells;
                    // Dome profile is a quarter circle in normalised edge distance r: depth ×
                    // sqrt(1 − (1 − r)²), so r = 0.5 keeps about 0.866 of the depth and the edge
                    // keeps none.
                    if (options.Profile == MoldOptions.Dome) { double radius = Math.Max(0, Math.Min(1, Mask.SampleField(silhouette, shape.W, shape.H, x, y) / deepest)); localDepth = depthCells * Math.Sqrt(1 - (1 - radius) * (1 - radius)); }
                    // Detail lines lower the local height by up to detailCells, with the detail
                    // field offset by half a cell and clamped to 0..1.
                    if (detail != null) localDepth -= detailCells * Math.Max(0, Math.Min(1, detail.At(x, y) + 0.5));
                    // Draft narrows the positive part by draft cells per layer above the floor.
                    double cavityDistance = Math.Min(value - height * draft, Math.Min(height + 1, localDepth - height));
                    double distance = Math.Max(Math.Max(baseDistance, moldDistance), cavityDistance);
                    // The wick is added as a cylinder running from just below the floor top to the
                    // box top.
                    if (wickRadius > 0) { double dx = x - wx, dy = y - wy; distance = Math.Max(distance, Math.Min(wickRadius - Math.Sqrt(dx * dx + dy * dy), Math.Min(height + 1, boxTop - z))); }
                    return distance;
                };
                box.needsCutSamples = true;
                return box;
            }
            var form = new Solid("forma", shape.W, shape.H, total, step);
            // Block extending wallCells beyond the outline at full height, minus a cavity above
            // localFloor; the final Math.Min with −cavityDistance carves the cavity out of the
            // block.
            form.Surface = (x, y, z) =>
            {
                double value = contour.At(x, y);
                double solidValue = Math.Min(value + wallCells, Math.Min(z, total - z));
                double localFloor = floorCells;
                if (options.Profile == MoldOptions.Dome)
                {
                    double radius = Math.Max(0, Math.Min(1, Mask.SampleField(silhouette, shape.W, shape.H, x, y) / deepest));
                    // Dome floor sits lowest at the deepest silhouette point and rises to the top
                    // at the outline, using the same quarter-circle profile as the silicone box.
                    localFloor = total - depthCells * Math.Sqrt(1 - (1 - radius) * (1 - radius));
                }
                if (detail != null) localFloor += detailCells * Math.Max(0, Math.Min(1, detail.At(x, y) + 0.5));
                // Draft recess grows toward the bottom, so the cavity is widest at the top layer z
                // = total.
                double draftRecess = (total - z) * draft;
                double cavityDistance = Math.Min(value - draftRecess, z - localFloor);
                double distance = Math.Min(solidValue, -cavityDistance);
                // Here the wick is carved out as a hole through the whole height instead of added.
                if (wickRadius > 0) { double dx = x - wx, dy = y - wy; distance = Math.Min(distance, Math.Sqrt(dx * dx + dy * dy) - wickRadius); }
                return distance;
            };
            // The form's Cells stay empty until Split samples them from Surface.
            form.needsCutSamples = true;
            return form;
        }

        public static List<Solid> Generate(Mask design, double width, double baseHeight, double detailHeight, double wall, bool stamp, bool mirror, bool outline = false, double handleHeight = 20, double handleWidth = 28,
            int handleStyle = 0, double topScale = 1, double bottomScale = 1, int edgeSmoothing = 4, double edgeRound = 0.30, double reliefWeight = 0, double joinWidth = 0,
            double baseRound = 0.45, bool footRim = false, double shiftX = 0, double shiftY = 0, double lineSmoothing = 2.7, CutterOptions cutterOptions = null,
            double designWidth = 0, double designLength = 0)
        {
            var ink = Enumerable.Range(0, design.Data.Length).Where(i => design.Data[i]).ToArray();
            if (ink.Length < 4) throw new InvalidOperationException("O desenho precisa de traços visíveis.");
            int left = ink.Min(i => i % design.W), right = ink.Max(i => i % design.W), top = ink.Min(i => i / design.W), bottom = ink.Max(i => i / design.W);

            // Stamp mode returns a single solid and ignores cutterOptions and the cutter-specific
            // layout below.
            if (stamp)
            {
                return new List<Solid> { Stamp(design, ink, left, right, top, bottom, width, baseHeight, detailHeight, wall, mirror, outline, handleHeight, handleWidth, handleStyle,
                    topScale, bottomScale, edgeSmoothing, edgeRound, reliefWeight, joinWidth, baseRound, footRim, shiftX, shiftY, lineSmoothing, designWidth, designLength) };
            }

            var options = cutterOptions ?? new CutterOptions();
            double scale = width / (right - left + 1);
            if ((bottom - top + 1) * scale > 600) throw new InvalidOperationException("O desenho ficaria alto demais. Reduza a largura ou ajuste o contorno.");
            // Cell size is at least 0.15, at least one design pixel, and keeps the height to about
            // 330 cells.
            double step = Math.Max(0.15, Math.Max(scale, (bottom - top + 1) * scale / 330));
            int nx = Math.Max(1, (int)Math.Round((right - left + 1) * scale / step));
            int ny = Math.Max(1, (int)Math.Round((bottom - top + 1) * scale / step));
            double wallCells = wall / step, lipCells = options.LipWidth / step;
            // Window is the border pad: the wall and lip thickness plus ten spare cells, at least
            // twelve in total.
            int wallPad = Math.Max(2, (int)Math.Ceiling(wallCells + lipCells)), window = wallPad + 10;
            var shape = new Mask(nx + 2 * window, ny + 2 * window);
            var coverage = design.Coverage(1);
            for (int y = 0; y < ny; y++) for (int x = 0; x < nx; x++)
            {
                double sx = left + (x + 0.5) * (right - left + 1) / nx - 0.5;
                double sy = bottom + 0.5 - (y + 0.5) * (bottom - top + 1) / ny;
                shape.Data[(y + window) * shape.W + x + window] = Mask.Sample(coverage, design.W, design.H, sx, sy) > 0.3;
            }
            shape.JoinDiagonals();
            int baseLayers = Math.Max(1, (int)Math.Round(baseHeight / step)), reliefLayers = Math.Max(1, (int)Math.Round(detailHeight / step));
            // Cutter-only runs close gaps with a one-cell radius so the traced outline stays
            // closer to the drawing.
            int fillRadius = options.CutterOnly ? 1 : Math.Max(2, Math.Min(5, (int)Math.Round(0.9 / step)));
            var mass = shape.Offset(fillRadius).Fill().Offset(-fillRadius);
            mass.KeepLargest();
            mass.JoinDiagonals();
            if (!mass.Data.Any(v => v)) throw new InvalidOperationException("Use um desenho com contorno externo fechado para gerar o ejetor.");
            var outerLoops = Contours.Trace(mass, options.Smoothing + lineSmoothing * step * 0.25 / scale);
            if (outerLoops.Count == 0) throw new InvalidOperationException("Use um desenho com contorno externo fechado para gerar o cortador.");

            var cutter = new Solid("cortador", shape.W, shape.H, baseLayers + reliefLayers, step);
            // Blade tip height is clamped between 0.55 cells and 80% of the cutter height.
            double edgeHeight = Math.Max(0.55, Math.Min(cutter.D * 0.8, options.TipHeight / step));
            double tipWidth = Math.Max(0.8, Math.Min(wallCells, options.TipWidth / step));
            double lipHeight = options.LipHeight / step;
            var outerContour = new ContourDistance(shape.W, shape.H, outerLoops, wallPad + 4, 2);
            // The wall lies outside the outline (distance between −add and 0). Its width eases
            // from tipWidth at z = 0 to the full wall by edgeHeight, so halfway up the tip,
            // smoothstep(0.5) = 0.5 adds half the difference; the lip widens it further near the
            // top over a ramp at least half a cell long.
            cutter.Surface = (x, y, z) =>
            {
                double t = SmoothStep(Math.Max(0, Math.Min(1, z / edgeHeight)));
                double add = tipWidth + (Math.Max(tipWidth, wallCells) - tipWidth) * t;
                if (lipHeight > 0) add += lipCells * SmoothStep(Math.Max(0, Math.Min(1, (z - cutter.D + lipHeight) / Math.Max(0.5, lipHeight * 0.65))));
                double distance = outerContour.At(x, y);
                return Math.Min(Math.Min(distance + add, -distance), Math.Min(z, cutter.D - z));
            };
            cutter.needsCutSamples = true;
            // Cutter-only runs return before any ejector work, so the ejector options are never
            // read.
            if (options.CutterOnly) return new List<Solid> { cutter };

            double clearance = options.Clearance / step, stemRadius = options.StemWidth / (2 * step);
            double interiorWindow = Math.Max(wallPad + 3, clearance + stemRadius + 3);
            // Wider distance window so clearance and stem radius fit inside the sampled band.
            var interior = new ContourDistance(shape.W, shape.H, outerLoops, interiorWindow, interiorWindow > 28 ? 1 : 2);
            var candidates = new List<Tuple<double, int, int>>();
            // Scans the drawing area plus three cells and keeps cells more than 0.64 cells inside
            // the clearance-shrunk outline, storing depth, x and y.
            for (int y = window - 3; y < shape.H - window + 3; y++) for (int x = window - 3; x < shape.W - window + 3; x++)
            {
                double value = interior.At(x + 0.5, y + 0.5) - clearance;
                if (value > 0.64) candidates.Add(Tuple.Create(value, x, y));
            }
            if (candidates.Count == 0) throw new InvalidOperationException("O contorno ficou estreito demais para o ejetor. Aumente o desenho ou reduza a folga.");

            bool noHandle = options.Style == CutterOptions.NoHandle;
            // The stem radius is limited to the deepest candidate minus 0.34 cells; because of
            // that margin, the deepest candidate always passes the usableRadius + 0.33 filter
            // below, so First() has a match.
            double usableRadius = Math.Min(stemRadius, candidates.Max(p => p.Item1) - 0.34);
            if (!noHandle && usableRadius < 0.55) throw new InvalidOperationException("Aumente o tamanho do desenho para caber a haste do ejetor.");
            double cx = shape.W / 2.0, cy = shape.H / 2.0;
            // Chooses the candidate nearest the grid centre; with a handle, only cells deep enough
            // to hold the stem qualify.
            var centre = noHandle
                ? candidates.OrderBy(p => Math.Pow(p.Item2 + 0.5 - cx, 2) + Math.Pow(p.Item3 + 0.5 - cy, 2)).First()
                : candidates.Where(p => p.Item1 >= usableRadius + 0.33).OrderBy(p => Math.Pow(p.Item2 + 0.5 - cx, 2) + Math.Pow(p.Item3 + 0.5 - cy, 2)).First();
            double hx = centre.Item2 + 0.5 + options.PositionX / step, hy = centre.Item3 + 0.5 + options.PositionY / step;
            // Rechecks depth after the user's offset, since the offset can move the stem toward
            // the edge.
            if (!noHandle && interior.At(hx, hy) - clearance < usableRadius + 0.14) throw new InvalidOperationException("A haste está fora da área útil do ejetor. Centralize o cabo ou reduza seu deslocamento.");

            // Plate thickness defaults to the cutter's base layers.
            int plateLayers = options.PlateHeight > 0 ? Math.Max(1, (int)Math.Round(options.PlateHeight / step)) : baseLayers;

            var cavity = new Mask(shape.W, shape.H);
            var innerMass = shape.Fill();
            // Cavity cells are enclosed by strokes but are not strokes themselves; regions smaller
            // than about one square unit (1/step² cells), and never fewer than 8 cells, are
            // dropped.
            for (int i = 0; i < cavity.Data.Length; i++) cavity.Data[i] = innerMass.Data[i] && !shape.Data[i];
            cavity.RemoveSmall(Math.Max(8, (int)(1 / (step * step))));
            ContourDistance marking = null, designRelief = null;
            var shapeDepth = mass.Chamfer();
            // Either the full interior ink, optionally filled, becomes raised relief, or only the
            // outlines of enclosed cavities become thin ribs; they are never used together.
            if (options.MarkHeight > 0 && options.FullDesign)
            {
                var designInk = shape.InteriorInk(shapeDepth); if (options.FillShapes) designInk = designInk.Fill();
                var loops = Contours.Trace(designInk, options.Smoothing);
                if (loops.Count > 0) designRelief = new ContourDistance(shape.W, shape.H, loops, 4, 2);
            }
            else if (options.MarkHeight > 0)
            {
                var loops = Contours.Trace(cavity, options.Smoothing);
                if (loops.Count > 0) marking = new ContourDistance(shape.W, shape.H, loops, 4, 2);
            }
            // Relief layers are zero when no relief field was built, even if MarkHeight is
            // positive.
            int relief = marking == null && designRelief == null ? 0 : Math.Max(1, (int)Math.Round(options.MarkHeight / step));

            double deepestInside = shapeDepth.Max(), dome = options.FaceDome > 0 && deepestInside > 0 ? options.FaceDome / step : 0;
            float[] domeHeight = null, domeScale = null;
            if (dome > 0)
            {
                // The dome covers the clearance-shrunk plate plus a 1.5-cell margin beyond it.
                var region = new bool[shape.W * shape.H];
                for (int y = 0; y < shape.H; y++) for (int x = 0; x < shape.W; x++)
                        region[y * shape.W + x] = interior.At(x + 0.5, y + 0.5) - clearance > -1.5;
                DomeField(region, shape.W, shape.H, dome, out domeHeight, out domeScale);
            }
            // Extra plate layers so the dome plus at least 2 cells (or 1.6 units) fit above the
            // plate. Example: dome 10 cells, step 0.2, plate 5 layers gives ceil(10 + 8 − 5) = 13.
            int lift = dome > 0 ? Math.Max(0, (int)Math.Ceiling(dome + Math.Max(2, 1.6 / step) - plateLayers)) : 0;
            int stemHeight = noHandle ? 0 : Math.Max(2, (int)Math.Round(options.StemHeight / step));
            // Style 0 and the no-handle style have no head; style 3 makes the head an oval 0.59
            // times as deep as it is wide.
            int headHeight = options.Style == 0 || noHandle ? 0 : Math.Max(1, (int)Math.Round(options.GripHeight / step));
            double gripX = options.GripWidth / (2 * step), gripY = options.Style == 3 ? gripX * 0.59 : gripX;
            // Extra border, in cells, so the grip ellipse centred at hx, hy fits inside the grid,
            // plus two.
            int pad = noHandle ? 2 : Math.Max(0, (int)Math.Ceiling(Math.Max(Math.Max(gripX - hx, gripX + hx - shape.W), Math.Max(gripY - hy, gripY + hy - shape.H)))) + 2;
            var ejector = new Solid("ejetor", shape.W + pad * 2, shape.H + pad * 2, plateLayers + lift + stemHeight + headHeight + relief, step);
            int plateTop = plateLayers + lift;

            // Shifts into shape-grid coordinates and moves z down by the relief, so the relief
            // occupies the lowest relief layers and the plate starts at zz = 0.
            ejector.Surface = (rawX, rawY, rawZ) =>
            {
                double x = rawX - pad, y = rawY - pad, zz = rawZ - relief;
                double core = interior.At(x, y) - clearance;
                double lowerStop = zz, upperStop = zz + relief;
                if (domeHeight != null)
                {
                    // The dome height fades to zero within 2.5 cells of the plate edge, and the
                    // vertical distance is multiplied by domeScale to approximate a distance along
                    // the surface normal.
                    double lowerLimit = Mask.SampleField(domeHeight, shape.W, shape.H, x, y) * SmoothStep(Math.Max(0, Math.Min(1, core / 2.5)));
                    double normalScale = Mask.SampleField(domeScale, shape.W, shape.H, x, y);
                    // Relief follows the dome shifted by the part of its height that the relief
                    // thickness does not cover; once relief is at least the dome height, it
                    // follows the flat plane.
                    lowerStop = (zz - lowerLimit) * normalScale; upperStop = (zz - lowerLimit * (1 - Math.Min(1, relief / dome))) * normalScale;
                }
                double result = Math.Min(core, Math.Min(lowerStop, plateTop - zz));
                if (marking != null)
                {
                    // Rib of width max(0.8 cells, 0.45 units) centred on each cavity outline, kept
                    // 0.55 cells inside the plate edge and at most 1.25 cells into the plate.
                    double recessedRelief = Math.Max(0.8, 0.45 / step) - Math.Abs(marking.At(x, y));
                    result = Math.Max(result, Math.Min(Math.Min(recessedRelief, core - 0.55), Math.Min(upperStop, 1.25 - lowerStop)));
                }
                if (designRelief != null)
                {
                    double raisedRelief = designRelief.At(x, y);
                    result = Math.Max(result, Math.Min(Math.Min(raisedRelief, core - 0.55), Math.Min(upperStop, 1.25 - lowerStop)));
                }
                if (noHandle) return result;

                double z = zz - lift, dx = x - hx, dy = y - hy;
                // Style 4 narrows the stem linearly from full radius at the plate to 72% at its
                // top.
                double taper = options.Style == 4 ? 0.72 + 0.28 * (1 - Math.Max(0, Math.Min(1, (z - plateLayers) / stemHeight))) : 1;
                double r = Math.Sqrt(dx * dx + dy * dy);
                // The stem starts 1.5 layers below the plate top so that it fuses with the plate.
                double stem = Math.Min(usableRadius * taper - r, Math.Min(z - Math.Max(0, plateLayers - 1.5), plateLayers + stemHeight - z));
                if (headHeight == 0) return Math.Max(result, stem);
                double headProgress = Math.Max(0, Math.Min(1, (z - (plateLayers + stemHeight - 1.1)) / (headHeight + 1.1)));
                // Style 2 pinches the head to 58% at its bottom and top, swelling to full size
                // midway.
                double pinch = options.Style == 2 ? 0.58 + 0.42 * Math.Sin(Math.PI * headProgress) : 1;
                // Ellipse distance scaled to cells: positive inside the gripX by gripY ellipse.
                double grip = (1 - Math.Sqrt(dx * dx / (gripX * gripX) + dy * dy / (gripY * gripY))) * Math.Min(gripX, gripY);
                double head = Math.Min(grip - (1 - pinch) * Math.Min(gripX, gripY), Math.Min(z - (plateLayers + stemHeight - 1.1), ejector.D - relief - lift - z));
                return Math.Max(Math.Max(result, stem), head);
            };
            // Both parts are described only by Surface, so Split must sample them first.
            cutter.needsCutSamples = ejector.needsCutSamples = true;
            return new List<Solid> { cutter, ejector };
        }

        /// <summary>
        /// Builds a smooth dome height map over region, and a per-cell factor that turns vertical
        /// distances into approximate normal distances.
        /// </summary>
        private static void DomeField(bool[] region, int w, int h, double depth, out float[] height, out float[] scale)
        {
            var field = new double[w * h];
            // Over-relaxation factor 1.9 speeds up the iteration; the pass count grows with the
            // square root of the region size, from 200 up to 4000.
            double relaxation = 1.9, count = region.Count(v => v), tolerance = 1e-5;
            int passes = Math.Min(4000, Math.Max(200, (int)(Math.Sqrt(count) * 6)));
            for (int pass = 0; pass < passes; pass++)
            {
                double maximumChange = 0;
                for (int y = 1; y < h - 1; y++) for (int x = 1; x < w - 1; x++)
                {
                    int cell = y * w + x;
                    if (!region[cell]) continue;
                    // Each cell moves toward the mean of its four neighbours plus 1/4, a discrete
                    // Poisson equation; cells outside region stay at zero and act as the boundary.
                    double average = (field[cell - 1] + field[cell + 1] + field[cell - w] + field[cell + w] + 1) / 4;
                    double correction = average - field[cell];
                    field[cell] += relaxation * correction;
                    maximumChange = Math.Max(maximumChange, Math.Abs(correction));
                }
                if (maximumChange < tolerance) break;
            }
            double fieldPeak = field.Max();
            height = new float[w * h]; scale = new float[w * h];
            // An empty region leaves height at zero and scale at one.
            if (fieldPeak <= 0) { for (int i = 0; i < scale.Length; i++) scale[i] = 1; return; }
            // For a disc of radius R the field is about (R² − r²)/4, so c = sqrt(4·peak) recovers
            // R, and height becomes a spherical cap through the rim. Example: R = 20, depth 5:
            // fieldPeak 100, c 20, peak 5, sphere radius 42.5; the centre gives 42.5 − 37.5 = 5
            // and the rim gives 0. Caps taller than 0.85c are built at 0.85c and scaled up by
            // depth/peak.
            double c = Math.Sqrt(4 * fieldPeak), peak = Math.Min(depth, c * 0.85), radius = (c * c + peak * peak) / (2 * peak);
            for (int i = 0; i < field.Length; i++) if (region[i])
                {
                    double drop = Math.Max(0, 4 * (fieldPeak - field[i]));
                    height[i] = (float)Math.Max(0, (Math.Sqrt(Math.Max(0, radius * radius - drop)) - (radius - peak)) * depth / peak);
                }
            // Three 3×3 box-blur passes over interior cells soften the cap's rim; border cells are
            // left unchanged.
            for (int pass = 0; pass < 3; pass++)
            {
                var source = (float[])height.Clone();
                for (int y = 1; y < h - 1; y++) for (int x = 1; x < w - 1; x++)
                    {
                        double sum = 0; for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) sum += source[(y + dy) * w + x + dx];
                        height[y * w + x] = (float)(sum / 9);
                    }
            }
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    // Central differences clamped at the grid edges; scale = 1/sqrt(1 + |∇h|²).
                    int i = y * w + x; double hx = (height[y * w + Math.Min(w - 1, x + 1)] - height[y * w + Math.Max(0, x - 1)]) / 2;
                    double hy = (height[Math.Min(h - 1, y + 1) * w + x] - height[Math.Max(0, y - 1) * w + x]) / 2;
                    scale[i] = (float)(1 / Math.Sqrt(1 + hx * hx + hy * hy));
                }
        }

        private void SampleSurfaceCells()
        {
            // Only sets cells, so cells already true from Layer stay true.
            for (int z = 0; z < D; z++) for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
                        if (Surface(x + 0.5, y + 0.5, z + 0.5) > 0) Set(x, y, z, true);
        }

        private static Solid Stamp(Mask design, int[] positions, int left, int right, int top, int bottom, double diameter, double faceHeight, double reliefHeight,
            double strokeWidth, bool mirror, bool outline, double handleHeight, double handleWidth, int handleStyle, double topScale, double bottomScale,
            int edgeSmoothing, double edgeRound, double reliefWeight, double joinWidth, double baseRound, bool footRim,
            double shiftX, double shiftY, double lineSmoothing, double designWidth = 0, double designLength = 0)
        {
            // Grid of 8 to 220 cells across the diameter, about 0.18 units per cell. Example:
            // diameter 30 gives 167 cells and step ≈ 0.1796.
            int size = Math.Min(220, Math.Max(8, (int)Math.Round(diameter / 0.18))); double step = diameter / size;
            double radius = size / 2.0; int offset = size + 4; double middle = offset / 2.0, centerX = (left + right + 1) / 2.0, centerY = (top + bottom + 1) / 2.0;
            // Horizontal scale for a design row, easing from topScale at the top ink row to
            // bottomScale at the bottom.
            Func<double, double> taper = y =>
            {
                double lower = Math.Max(0, Math.Min(1, (y + 0.5 - top) / (bottom - top + 1)));
                return topScale + (bottomScale - topScale) * SmoothStep(lower);
            };
            double leftOuter = positions.Min(i => (i % design.W + 0.5 - centerX) * taper(i / design.W));
            double rightOuter = positions.Max(i => (i % design.W + 0.5 - centerX) * taper(i / design.W));
            double visualCenter = (leftOuter + rightOuter) / 2;
            // Radius of the tapered design around its visual centre, plus 0.75 pixels, used to fit
            // it inside the disc.
            double designRadius = positions.Max(i => { double x = (i % design.W + 0.5 - centerX) * taper(i / design.W) - visualCenter, y = i / design.W + 0.5 - centerY; return Math.Sqrt(x * x + y * y); }) + 0.75;
            // The border is at least 2 cells or 6.5% of the diameter.
            double margin = Math.Max(2, diameter * 0.065 / step);
            double fit = (radius - margin) / designRadius;
            double inkWidth = rightOuter - leftOuter + 1, inkHeight = bottom - top + 1;
            double scaleX = designWidth > 0 ? designWidth / step / inkWidth : fit;
            double scaleY = designLength > 0 ? designLength / step / inkHeight : fit;
            // One measured dimension changes the whole geometry together; the other is an independent limit.
            if (designWidth > 0 && designLength <= 0) scaleY = scaleX;
            if (designLength > 0 && designWidth <= 0) scaleX = scaleY;
            // Mirroring flips x and also the horizontal shift, so the offset follows the mirrored
            // design.
            double side = mirror ? -1 : 1, moveX = shiftX / step * side, moveY = shiftY / step;
            // Keep text readable while letting neighbouring letters and external corners soften their own proportions.
            double outlineSmoothing = Math.Min(10, edgeSmoothing * 0.24 / Math.Max(0.1, Math.Min(scaleX, scaleY)));
            // The two smoothing amounts combine as a root sum of squares.
            var loops = Contours.Trace(design, Math.Sqrt(lineSmoothing * lineSmoothing + outlineSmoothing * outlineSmoothing));
            // Maps traced points to grid coordinates: tapered per row, centred, scaled, mirrored,
            // shifted, with y flipped.
            var loopsOnSurface = loops.Select(loop => loop.Select(point => new ContourPoint(
                middle + moveX + side * ((point.X - centerX) * taper(point.Y - 0.5) - visualCenter) * scaleX,
                middle + moveY + (centerY - point.Y) * scaleY)).ToArray()).ToList();
            double chamfer = outline ? Math.Max(5, strokeWidth / step + 3) : 5;
            var designContour = new ContourDistance(offset, offset, loopsOnSurface, chamfer, chamfer > 26 ? 1 : 2);
            // Positive weight thickens strokes by 0.4 units per unit of weight.
            double levelOffset = reliefWeight * 0.4 / step;
            Func<double, double, double> reliefDistance = (x, y) =>
            {
                // Outline mode keeps only a band strokeWidth wide on the inner side of each
                // contour; the result is also clipped one cell inside the disc.
                double contour = designContour.At(x, y) + levelOffset, distance = outline ? Math.Min(contour, strokeWidth / step - contour) : contour;
                double vx = x - middle, vy = y - middle;
                return Math.Min(distance, radius - 1 - Math.Sqrt(vx * vx + vy * vy));
            };
            var relief = new Mask(offset, offset);
            for (int y = 0; y < offset; y++) for (int x = 0; x < offset; x++) relief.Data[y * offset + x] = reliefDistance(x + 0.5, y + 0.5) > 0;
            relief.JoinDiagonals();
            // An empty relief mask means the design vanished at this resolution.
            if (!relief.Data.Any(v => v)) throw new InvalidOperationException("O desenho ficou fino demais para este diâmetro. Engrosse os traços ou aumente o carimbo.");

            // Layer counts for handle, base disc and relief, each at least one.
            int grip = Math.Max(1, (int)Math.Round(handleHeight / step)), face = Math.Max(1, (int)Math.Round(faceHeight / step)), pressLayers = Math.Max(1, (int)Math.Round(reliefHeight / step));
            var geometry = new Solid("carimbo", offset, offset, grip + face + pressLayers, step) { HandleTop = grip, BaseTop = grip + face, DesignWidth = inkWidth * scaleX * step, DesignLength = inkHeight * scaleY * step };
            // Grip radius is limited to 92% of the diameter; the base edge bevel is at most 29% of
            // the face.
            double gripRadius = Math.Min(handleWidth, diameter * 0.92) / (2 * step), neck = Math.Max(2, gripRadius * 0.63), bevel = Math.Max(0.001, Math.Min(face * 0.29, baseRound / step));
            // A joinWidth fraction of the bevelled base radius that the handle must reach where it
            // meets the base.
            double target = joinWidth * (radius - bevel);
            // Handle radius in cells at height fraction t, from 0 at the handle bottom to 1 at the
            // base.
            Func<double, double> originalGrip = t =>
            {
                switch (handleStyle)
                {
                    case 1: return gripRadius * (0.62 + 0.38 * (1 - t));
                    case 2: return gripRadius * (0.48 + 0.52 * Math.Pow(Math.Sin(Math.PI * (0.26 + 0.71 * t)), 2));
                    case 3: return gripRadius * 0.84;
                    case 4: return gripRadius * (0.61 + 0.39 * t);
                    case 5: return gripRadius * (0.56 + 0.44 * Math.Pow(2 * t - 1, 2));
                    case 6: return gripRadius * (0.54 + 0.46 * Math.Sin(Math.PI * t));
                    case 7: return gripRadius * (0.54 + 0.46 * Math.Cos(Math.PI * t * 0.5));
                    case 8: return gripRadius * (0.63 + 0.37 * Math.Exp(-Math.Pow((t - 0.22) * 8, 2)));
                    case 9: return gripRadius * (0.63 + 0.37 * Math.Exp(-Math.Pow((t - 0.76) * 8, 2)));
                    case 10: return gripRadius * (0.67 + 0.33 * Math.Max(0, 1 - 3 * t));
                    case 11: return gripRadius * (0.67 + 0.33 * Math.Max(0, 3 * t - 2));
                    case 12: return gripRadius * (0.78 + 0.10 * Math.Cos(6 * Math.PI * t));
                    case 13: return gripRadius * (0.57 + 0.43 * Math.Max(0, 1 - Math.Abs((t - 0.45) * 2.8)));
                    case ReferenceHandle:
                        {
                            double flat = gripRadius * 0.64, grow = 1 - SmoothStep(Math.Max(0, Math.Min(1, (t - 0.055) / 0.2))), spread = Math.Pow(Math.Max(0, (t - 0.31) / 0.69), 2.2);
                            // Starts flat at 64%, widens near the bottom, then spreads toward the
                            // base radius after t = 0.31, never narrower than a cone losing one
                            // cell of radius per layer down from the base edge.
                            return Math.Max(flat + (gripRadius - flat) * grow + Math.Max(0, radius - bevel - flat) * spread, radius - bevel - (1 - t) * grip);
                        }
                    default:
                        {
                            // Default shape: full radius at t = 0, narrowing to the neck by t =
                            // 0.32, then flaring back to 45% of the difference at t = 1.
                            double pinch = t < 0.32 ? 1 - SmoothStep(t / 0.32) : t > 0.68 ? 0.45 * SmoothStep((t - 0.68) / 0.32) : 0;
                            return neck + (gripRadius - neck) * pinch;
                        }
                }
            };
            // The foot rim is at most 27% of the handle height or 2.3 units.
            double rimHeight = Math.Min(grip * 0.27, 2.3 / step);
            // The guaranteed lower ledge fits the base without selecting a new shape for every click style.
            Func<double, double> gripProfile = t =>
            {
                // The second term is a cone rising one cell of radius per layer, ending at target
                // at the base.
                double profile = Math.Max(originalGrip(t), target - (1 - t) * grip);
                if (!footRim || t * grip >= rimHeight) return profile;
                double rimRadius = Math.Min(radius - 1, Math.Max(gripRadius, originalGrip(0)) + Math.Min(1.4 / step, gripRadius * 0.19));
                return Math.Max(profile, rimRadius - SmoothStep(t * grip / rimHeight) * Math.Min(3.2 / step, gripRadius * 0.5));
            };
            // Cells receive a coarse stepped version of the same layers, each handle layer sampled
            // at its mid-height.
            for (int z = 0; z < grip; z++) geometry.Layer(Disk(offset, gripProfile((z + 0.5) / grip)), z, z + 1);
            geometry.Layer(Disk(offset, radius), grip, grip + face);
            geometry.Layer(relief, grip + face, geometry.D);
            double reliefBevel = Math.Min(pressLayers * 0.35, edgeRound * 0.6 / step);
            geometry.Surface = (x, y, z) =>
            {
                double dx = x - middle, dy = y - middle, r = Math.Sqrt(dx * dx + dy * dy);
                // The term `beyond` falls from 1 at z = 0 to 0 within 10% of the handle (at most
                // 1.1 units), rounding the handle's bottom edge by up to 0.85 cells.
                double width = Math.Max(0, Math.Min(grip, z)), beyond = Math.Max(0, 1 - z / Math.Min(grip * 0.1, 1.1 / step));
                double handle = Math.Min(Math.Min(z, grip + 1 - z), gripProfile(width / grip) - beyond * beyond * 0.85 - r);
                double raw = Math.Max(0, Math.Min(grip + face - z, z - grip)) / bevel;
                // Quarter-circle bevel on both the lower and upper edges of the base disc: radius
                // − bevel at each ledge, full radius one bevel away.
                double circle = radius - bevel * (1 - Math.Sqrt(1 - Math.Pow(1 - Math.Min(1, raw), 2)));
                if (z < grip + bevel) circle = Math.Min(circle, radius - bevel + Math.Max(0, z - grip)); // close the side wall near the ledge
                double field = Math.Min(Math.Min(z - grip, grip + face - z), circle - r), geometryDistance = Math.Max(handle, field);
                // The relief field is evaluated only near and above the base top, which saves work
                // lower down.
                if (z < grip + face - 2 || z > geometry.D + 1) return geometryDistance;
                double pressDistance = reliefDistance(x, y), pressBevel = reliefBevel;
                double sideInside = Math.Max(0, pressBevel - pressDistance), bottomInside = Math.Max(0, pressBevel - (geometry.D - z));
                double cornerInside = Math.Min(pressDistance, geometry.D - z);
                // Where both side and top are within the bevel, the corner is rounded with a
                // circular arc of radius reliefBevel.
                if (sideInside > 0 && bottomInside > 0) cornerInside = pressBevel - Math.Sqrt(sideInside * sideInside + bottomInside * bottomInside);
                // Relief stays 0.35 margin inside the rim and starts 1.5 layers below the base top
                // so that it overlaps the base.
                double pressField = Math.Min(Math.Min(cornerInside, radius - margin * 0.35 - r), z - (grip + face - 1.5));
                return Math.Max(geometryDistance, pressField);
            };
            return geometry;
        }

        public Solid[] Components()
        {
            // Needs a stamp's layer boundaries and its Surface.
            if (HandleTop <= 0 || Surface == null) throw new InvalidOperationException("Gere um carimbo para separar seus componentes.");
            // Returned top to bottom: design, base, then handle.
            return new[] { Component("desenho", BaseTop, D), Component("base", HandleTop, BaseTop), Component("cabo", 0, HandleTop) };
        }

        private Solid Component(string name, int bottom, int top)
        {
            var result = new Solid(name, W, H, top - bottom, Step);
            // Shifts the parent field up by bottom and clips it to the new height; only Surface
            // carries over, and Cells start empty.
            result.Surface = (x, y, z) => Math.Min(Math.Min(z, result.D - z), Surface(x, y, z + bottom));
            return result;
        }

        /// <summary>
        /// Cubic ease 3t² − 2t³, meant for t in 0..1; 0.5 maps to 0.5.
        /// </summary>
        private static double SmoothStep(double t) { return t * t * (3 - 2 * t); }

        private static Mask Disk(int size, double radius)
        {
            // Cell-centre test against a circle centred on the grid.
            var mask = new Mask(size, size); double c = size / 2.0;
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    double dx = x + 0.5 - c, dy = y + 0.5 - c;
                    mask.Data[y * size + x] = dx * dx + dy * dy <= radius * radius;
                }
            return mask;
        }

        public Solid[] Split(bool alongX, double percentage, bool pin, double diameter, double clearance)
        {
            // Cells must hold the shape before the extent and the pin search read them.
            if (needsCutSamples) { SampleSurfaceCells(); needsCutSamples = false; }
            int min = int.MaxValue, max = -1;
            for (int z = 0; z < D; z++) for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) if (At(x, y, z))
                        {
                            int coordinate = alongX ? x : y; min = Math.Min(min, coordinate); max = Math.Max(max, coordinate);
                        }
            // Cut position along the occupied extent. Example: cells from 10 to 109 at 30% give
            // plane 10 + round(100 × 0.3) = 40; the first part keeps coordinates below 40.
            int plane = min + (int)Math.Round((max - min + 1) * percentage / 100);
            // Rejects cuts that would leave either part empty.
            if (plane <= min || plane > max) throw new InvalidOperationException("Mova o corte para dentro da peça.");
            var first = new Solid(Name + "-A", W, H, D, Step); var second = new Solid(Name + "-B", W, H, D, Step);
            first.HandleTop = second.HandleTop = HandleTop; first.BaseTop = second.BaseTop = BaseTop; first.PreviewZ = second.PreviewZ = PreviewZ;
            for (int z = 0; z < D; z++) for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) if (At(x, y, z)) (((alongX ? x : y) < plane ? first : second)).Set(x, y, z, true);
            if (Surface != null)
            {
                // Each part's field is clipped by a half-space at the plane, positive on its own
                // side.
                first.Surface = (x, y, z) => Math.Min(Surface(x, y, z), plane - (alongX ? x : y));
                second.Surface = (x, y, z) => Math.Min(Surface(x, y, z), (alongX ? x : y) - plane);
            }
            if (!pin) return new[] { first, second };

            // Print a matching horizontal hole from the inner end of the cut faces.
            double radius = diameter / (2 * Step), holeRadius = radius + clearance / Step;
            int depth = Math.Max(2, (int)Math.Round(diameter * 0.85 / Step));
            // The socket is deeper than the pin by the clearance, at least one cell.
            int socketDepth = depth + Math.Max(1, (int)Math.Ceiling(clearance / Step));
            int reach = (int)Math.Ceiling(holeRadius) + 1;
            int along = alongX ? H : W;
            var offsets = new List<Tuple<int, int>>();
            // Disc of offsets with radius holeRadius + 1 in the cut plane: Item1 is the horizontal
            // offset across the cut, Item2 the vertical offset.
            for (int y = -reach; y <= reach; y++) for (int z = -reach; z <= reach; z++) if (z * z + y * y <= (holeRadius + 1) * (holeRadius + 1)) offsets.Add(Tuple.Create(z, y));
            // Scans positions, then layers, and takes the first spot where the whole disc is solid
            // from one cell before the plane to socketDepth beyond it; the pin is therefore not
            // centred.
            for (int position = reach; position < along - reach; position++) for (int layer = reach; layer < D - reach; layer++)
                {
                    bool space = true;
                    foreach (var item in offsets) for (int d = -1; d <= socketDepth; d++)
                        {
                            int planeStep = plane + d, slot = position + item.Item1, level = layer + item.Item2;
                            if (!At(alongX ? planeStep : slot, alongX ? slot : planeStep, level)) { space = false; break; }
                        }
                    if (!space) continue;
                    if (Surface != null)
                    {
                        double x0 = position + 0.5, z0 = layer + 0.5;
                        Func<double, double, double> distance = (v, z) => Math.Sqrt((v - x0) * (v - x0) + (z - z0) * (z - z0));
                        first.Surface = (x, y, z) =>
                        {
                            double coordinate = alongX ? x : y, span = alongX ? y : x;
                            // Adds a cylinder of pin radius to the first part, from one cell
                            // before the plane to depth cells past it, reaching into the second
                            // part's side.
                            double outside = Math.Min(Math.Min(coordinate - plane + 1, plane + depth - coordinate), radius - distance(span, z));
                            return Math.Max(Math.Min(Surface(x, y, z), plane - coordinate), outside);
                        };
                        second.Surface = (x, y, z) =>
                        {
                            double coordinate = alongX ? x : y, span = alongX ? y : x;
                            // Removes a clearance-sized hole to socketDepth from the second part.
                            double inside = Math.Min(plane + socketDepth - coordinate, holeRadius - distance(span, z));
                            return Math.Min(Math.Min(Surface(x, y, z), coordinate - plane), -inside);
                        };
                    }
                    foreach (var offset in offsets)
                    {
                        double squaredDistance = offset.Item1 * offset.Item1 + offset.Item2 * offset.Item2;
                        // The outer ring of the probe disc only checks for room; it is not cut.
                        if (squaredDistance > holeRadius * holeRadius) continue;
                        for (int d = 0; d < socketDepth; d++)
                        {
                            int planeStep = plane + d, slot = position + offset.Item1, level = layer + offset.Item2;
                            int x = alongX ? planeStep : slot, y = alongX ? slot : planeStep;
                            second.Set(x, y, level, false);
                            // The same cylinders are written into Cells so the sampled cells match
                            // the updated Surfaces.
                            if (d < depth && squaredDistance <= radius * radius) first.Set(x, y, level, true);
                        }
                    }
                    // Only the first fitting spot gets a pin.
                    return new[] { first, second };
                }
            // No spot had room for the probe disc along the whole socket depth.
            throw new InvalidOperationException("Não há espaço para o pino neste corte. Use um pino menor, uma base mais espessa ou outra posição.");
        }
    }
}
