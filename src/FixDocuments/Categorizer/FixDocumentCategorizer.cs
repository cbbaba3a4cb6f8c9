/*
 * Matches detected boxes on a document image against fixed layout patterns and returns the best
 * pattern, the boxes assigned to each of its fields, and whether the page is upside down. Each
 * pattern's relative field rectangles are scaled to image pixels, then ApplyPattern is run on the
 * boxes as given and on a 180° rotated copy, and the lower score wins. ApplyPattern works in
 * stages, removing boxes from a shared working list as it goes: photo, signature and stamp boxes
 * are matched by class, then two MRZ lines by vertical order, then every remaining box to the
 * named and multirow fields. All matching uses centre-to-centre distances and OR-Tools assignment,
 * and the result is normalised by how many boxes were placed. A separate group of helpers clusters
 * vertical and horizontal boxes into lines and returns each line's bounding box.
 */
using OpenCvSharp;
using Google.OrTools.Graph;
using Microsoft.Extensions.Logging;

namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

internal class FixDocumentCategorizer : IFixDocumentCategorizer
{
    /// <summary>
    /// The CSV is parsed on the first CategorizeDocument call rather than in the constructor, and
    /// the parsed list is then reused by every later call.
    /// </summary>
    private readonly Lazy<IReadOnlyList<DocumentPattern>> _patterns;

    public FixDocumentCategorizer(ILogger logger)
    {
        _patterns = new Lazy<IReadOnlyList<DocumentPattern>>(() => FixDocumentsPatternsParser.ParseCsv("patterns_rel.csv"));
    }

    /// <summary>
    /// Each box is read as x, y, width and height in pixels, with a class id at index 7. Null is
    /// returned when no pattern scores below Double.MaxValue, for example when the pattern list is
    /// empty.
    /// </summary>
    public CategorizedDocument? CategorizeDocument(int[][] boxes, Mat image, bool debug)
    {
        Size size = image.Size();

        // The image size is the same for every pattern, so the rotated copy is built once, outside
        // the loop.
        int[][] rotatedBoxes = RotateBoxes180(boxes, size);

        double bestDistance = Double.MaxValue;
        DocumentPattern? bestPattern = null;
        Dictionary<string, List<int[]>> bestBoxes = new();
        bool bestFlip = false;
        
        foreach (var pattern in _patterns.Value)
        {
            // Pattern coordinates are fractions of the page and become pixels here. For example, X
            // = 0.25 on an 800 px wide image gives 200.
            List<DocumentPatternField> allFields = pattern.Fields.Values
                .SelectMany(list => list.Select(x => new DocumentPatternField
                {
                    Name = x.Name,
                    Model = x.Model,
                    ModelInfo = x.ModelInfo,
                    Whitelist = x.Whitelist,
                    GraphicField = x.GraphicField,
                    Multirow = x.Multirow,
                    Rotate = x.Rotate,
                    X = x.X * image.Width,
                    Y = x.Y * image.Height,
                    W = x.W * image.Width,
                    H = x.H * image.Height
                }))
                .ToList();

            // Fields are regrouped by Name because ApplyPattern looks them up by field name.
            // Several entries with the same name end up in one list, which is how a class such as
            // photo can have more than one slot.
            Dictionary<string, List<DocumentPatternField>> fields = new Dictionary<string, List<DocumentPatternField>>();
            foreach (DocumentPatternField field in allFields)
            {
                fields.GetOrAdd(field.Name, _ => new List<DocumentPatternField>()).Add(field);
            }

            // Both orientations are scored against the same pixel fields, so the two distances can
            // be compared directly.
            var (noFlippedBoxes, noFlippedDistance) = ApplyPattern(boxes, fields);
            var (flippedBoxes, flippedDistance) = ApplyPattern(rotatedBoxes, fields);

            var flip = false;
            // A strict comparison means a tie keeps the unflipped reading.
            if (flippedDistance < noFlippedDistance)
            {
                (noFlippedBoxes, noFlippedDistance) = (flippedBoxes, flippedDistance);
                flip = true;
            }
            
            if (debug)
            {
                Console.WriteLine($"{pattern.Name} {noFlippedDistance}");
            }

            // Because the comparison is strict, an earlier pattern keeps the lead when a later one
            // ties with it.
            if (noFlippedDistance < bestDistance)
            {
                bestBoxes = noFlippedBoxes;
                bestDistance = noFlippedDistance;
                bestPattern = pattern;
                bestFlip = flip;
            }
        }

        if (bestPattern == null)
        {
            return null;
        }

        if (debug)
        {
            // The boxes are drawn on a clone, so the caller's image is left untouched.
            var copy = image.Clone();
            foreach (var kvp in bestBoxes)
            {
                for (int i = 0; i < kvp.Value.Count; i++)
                {
                    var box = kvp.Value[i];
                    Cv2.Rectangle(copy, new Rect(box[0], box[1], box[2], box[3]), Scalar.Red, 2);
                    Cv2.PutText(copy, $"{kvp.Key}", new Point(box[0], box[1]), HersheyFonts.HersheyComplex, 1.5, Scalar.DarkGreen, 1);
                }
            }

            copy.SaveToDebugFolder("with_fields");   
        }
        
        // Boxes are in the coordinates of the orientation that won. When Flip is true they are
        // positions in the 180° rotated layout.
        return new CategorizedDocument
        {
            Pattern = bestPattern,
            Boxes = bestBoxes,
            Flip = bestFlip
        };
    }

    /// <summary>
    /// A name counts as multirow if any one of its fields has the flag set.
    /// </summary>
    private static IEnumerable<string> GetMultirowFields(Dictionary<string, List<DocumentPatternField>> fields)
    {
        foreach (var field in fields)
        {
            if (field.Value.Any(x => x.Multirow))
                yield return field.Key;
        }
    }

    /// <summary>
    /// Only box centres are compared, so differences in size are ignored. For example, box
    /// [0,0,10,20] has centre (5,10), and a field at X=5, Y=10, W=10, H=0 has centre (10,10), which
    /// gives a distance of 5.
    /// </summary>
    private static float EuclideanDistance(int[] box1, DocumentPatternField field)
    {
        float centerXBox1 = box1[0] + box1[2] / 2.0f;
        float centerYBox1 = box1[1] + box1[3] / 2.0f;

        float centerXField = field.X + field.W / 2.0f;
        float centerYField = field.Y + field.H / 2.0f;

        return (float)Math.Sqrt(Math.Pow(centerXBox1 - centerXField, 2) + Math.Pow(centerYBox1 - centerYField, 2));
    }

    /// <summary>
    /// Returns the boxes assigned to each field name and a normalised distance in which lower means
    /// a better fit. Matching happens in stages, and each stage removes the boxes it consumes from
    /// availableBoxes.
    /// </summary>
    private static (Dictionary<string, List<int[]>>, double) ApplyPattern(int[][] boxes, Dictionary<string, List<DocumentPatternField>> fields)
    {
        List<int[]> availableBoxes = boxes.ToList();
        // This shallow copy lets names be removed after their stage without touching the caller's
        // dictionary. The field lists inside are shared but are only read.
        Dictionary<string, List<DocumentPatternField>> patternFields = new Dictionary<string, List<DocumentPatternField>>(fields);
        Dictionary<string, List<int[]>> res = new Dictionary<string, List<int[]>>();
        
        double minDistance = 0;
        
        // The box class at index 7 is looked up here. Any id outside 1 to 5 makes the indexer
        // throw KeyNotFoundException.
        Dictionary<int, string> classMap = new Dictionary<int, string>
        {
            [1] = "mrz",
            [2] = "photo",
            [3] = "signature",
            [4] = "stamp", 
            [5] = "text"
        }; 

        var incorrectMappingFields = new List<string> { "photo", "signature", "stamp" };
        foreach (var category in incorrectMappingFields)
        {
            // If the pattern has no field for this class, every box of the class is discarded and
            // adds a fixed penalty of 100. Extra photos or stamps therefore push the score up.
            if (!patternFields.ContainsKey(category))
            {
                for (var i = 0; i < availableBoxes.Count; i++)
                {
                    if (classMap[availableBoxes[i][7]] != category)
                    {
                        continue;
                    }

                    availableBoxes.RemoveAt(i);
                    i--;
                    minDistance += 100;
                }

                continue;
            }

            // Because lists are built by GetOrAdd then Add, categoryFields always has at least one
            // entry. So every case with at least one box is handled by one of the two branches
            // below, and when there are no boxes nothing is added.
            var categoryBoxes = availableBoxes.Where(x => classMap[x[7]] == category).ToList();
            var categoryFields = patternFields[category];

            if (categoryFields.Count == 1 && categoryBoxes.Count == 1)
            {
                minDistance += EuclideanDistance(categoryBoxes[0], categoryFields[0]);
                availableBoxes.Remove(categoryBoxes[0]);
                res[category] = categoryBoxes;
            }
            else if (categoryBoxes.Count > 0 && (categoryFields.Count > 1 || categoryBoxes.Count > 1))
            {
                // Cost matrix with boxes as rows and fields as columns. When there are more boxes
                // than fields, the surplus boxes get -1 and are dropped without any cost.
                float[,] costs = new float[categoryBoxes.Count, categoryFields.Count];

                for (int i = 0; i < categoryBoxes.Count; i++)
                {
                    for (int j = 0; j < categoryFields.Count; j++)
                    {
                        costs[i, j] = EuclideanDistance(categoryBoxes[i], categoryFields[j]);
                    }
                }

                var (assigned, minCost) = LinearSumAssignment(costs);
                minDistance += minCost;
                
                for (int i = 0; i < assigned.Length; i++)
                {
                    if (assigned[i] != -1)
                    {
                        res.GetOrAdd(category, _ => new List<int[]>()).Add(categoryBoxes[i]);
                    }

                    // Every box of the class leaves the pool, including unassigned ones, so they
                    // cannot reach the text stage.
                    availableBoxes.Remove(categoryBoxes[i]);
                }
            }
            
            // After this loop, only mrz and text boxes remain in availableBoxes.
            patternFields.Remove(category);
        }

        var mrzes = availableBoxes.Where(x => classMap[x[7]] == "mrz").ToList();
        if (mrzes.Count == 2 && patternFields.ContainsKey("mrz1"))
        {
            mrzes.Sort((x, y) => x[1].CompareTo(y[1]));
            res["mrz1"] = [mrzes[0]];
            res["mrz2"] = [mrzes[1]];

            minDistance += EuclideanDistance(mrzes[0], patternFields["mrz1"][0]);
            minDistance += EuclideanDistance(mrzes[1], patternFields["mrz2"][0]);
        }
        
        // Both MRZ names and all mrz boxes are dropped whether or not they matched. That leaves
        // only text-class boxes for the final assignment.
        patternFields.Remove("mrz1");
        patternFields.Remove("mrz2");
        
        for (int i = 0; i < mrzes.Count; i++)
        {
            availableBoxes.Remove(mrzes[i]);
        }
        
        // This is counted before the final stage, so it covers the class and MRZ placements only.
        var placedBoxesCount = res.Values.Sum(x => x.Count);
        var multiRowFields = new HashSet<string>(GetMultirowFields(fields));
        // Only the first field of each remaining single-row name is used as its target.
        var unlabeledNames = patternFields.Where(kvp => !multiRowFields.Contains(kvp.Key)).Select(kvp => kvp.Key).ToList();
        
        // Rows are slots and columns are boxes. Each multirow field gets three identical rows, so
        // it can take up to three boxes. For example, 4 names and 1 multirow field give 7 rows.
        float[,] mappingCosts = new float[unlabeledNames.Count + 3 * multiRowFields.Count, availableBoxes.Count];    
        
        // Every row is overwritten by the two loops below, so this fill only sets a starting
        // value.
        for (int i = 0; i < mappingCosts.GetLength(0); i++)
        for (int j = 0; j < mappingCosts.GetLength(1); j++)
            mappingCosts[i, j] = float.MaxValue;
        
        for (int i = 0; i < unlabeledNames.Count; i++)
        {
            var name = unlabeledNames[i];
            for (int j = 0; j < availableBoxes.Count; j++)
            {
                mappingCosts[i, j] = EuclideanDistance(availableBoxes[j], patternFields[name][0]);
            }
        }

        // lineNames maps a multirow row offset back to its field name. Its order matches the rows
        // filled below.
        var lineIndex = 0;
        var lineNames = new List<string>();
        
        foreach (var name in multiRowFields)
        {
            var field = patternFields[name][0];
            for (int i = 0; i < 3; i++)
            {
                lineNames.Add(name);
                for (int j = 0; j < availableBoxes.Count; j++)
                {
                    mappingCosts[unlabeledNames.Count + lineIndex, j] = EuclideanDistance(availableBoxes[j], field);
                }
                lineIndex++;
            }
        }
        
        // The matrix is transposed so that rows are boxes and the assignment result is indexed by
        // box.
        float[,] transposedMappingCosts = Transpose(mappingCosts);

        var (mappingResult, mappingCost) = LinearSumAssignment(transposedMappingCosts);
        Dictionary<string, List<int[]>> multiRowRes = new();
        for (int i = 0; i < mappingResult.Length; i++)
        {
            var assignedIndex = mappingResult[i];
            
            // A value of -1 means the box got no slot, which happens when there are more boxes
            // than slots.
            if (assignedIndex < 0) continue;
            
            if (assignedIndex < unlabeledNames.Count)
            {
                var key = unlabeledNames[assignedIndex];
                if (!res.ContainsKey(key)) res[key] = new List<int[]>();
                res[key].Add(availableBoxes[i].ToArray());
                continue;
            }
            
            var value = lineNames[assignedIndex - unlabeledNames.Count];
            if (!multiRowRes.ContainsKey(value)) multiRowRes[value] = new List<int[]>();
            multiRowRes[value].Add(availableBoxes[i].ToArray());
        }
        
        // Boxes in each multirow field are ordered top to bottom by y, so line order follows the
        // page.
        foreach (var key in multiRowRes.Keys)
        {
            multiRowRes[key] = multiRowRes[key].OrderBy(x => x[1]).ToList(); // ascend of y
        }
        
        // Multirow results replace any entry with the same key in res.
        foreach (var kvp in multiRowRes)
        {
            res[kvp.Key] = kvp.Value;
        }
        
        // The total cost is first divided by the number of placed boxes, then by the share of
        // max(field names, input boxes) that was placed. For example, with cost 600, 5 + 1 placed,
        // and a maximum of 10: 600 / 6 = 100, then 100 / 0.6 ≈ 166.7.
        double distance = mappingCost + minDistance;
        var countOfBoxes = Math.Max(1, mappingResult.Count(x => x >= 0));
        distance /= (countOfBoxes + placedBoxesCount);
        distance /= (countOfBoxes + placedBoxesCount) / (double)Math.Max(fields.Count, boxes.Length);

        return (res, distance);
    }
    
    /// <summary>
    /// Returns a new matrix with rows and columns swapped.
    /// </summary>
    private static float[,] Transpose(float[,] matrix)
    {
        int rows = matrix.GetLength(0);
        int cols = matrix.GetLength(1);
        var transposed = new float[cols, rows];
        
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                transposed[j, i] = matrix[i, j];
            }
        }
        return transposed;
    }

    /// <summary>
    /// Solves a rectangular assignment by padding it to a square of size max(n, m). For each row it
    /// returns the assigned column, or -1 if the row landed on a padding column, together with the
    /// summed float cost of the real pairs.
    /// </summary>
    private static (int[], double) LinearSumAssignment(float[,] costs)
    {
        int n = costs.GetLength(0);
        int m = costs.GetLength(1);

        var assignment = new LinearSumAssignment();

        // maxCost is the largest scaled real cost and sets the price of the padding arcs.
        long maxCost = 0;
        for (int i = 0; i < n; i++)
            for (int j = 0; j < m; j++)
            {
                // OR-Tools takes integer costs, so distances are scaled by 100 and truncated.
                // Differences below 0.01 are lost.
                long cost = (long)(costs[i, j] * 100);
                if (cost > maxCost)
                    maxCost = cost;
            }
        
        // Cells outside the real n×m block cost ten times the largest real cost. For example, a
        // 2×3 input gets a third row made only of padding arcs.
        for (int i = 0; i < Math.Max(n, m); i++)
            for (int j = 0; j < Math.Max(n, m); j++)
            {
                if (i < n && j < m)
                {
                    long cost = (long)(costs[i, j]*100);
                    assignment.AddArcWithCost(i, j, cost);
                }
                else 
                    assignment.AddArcWithCost(i, j, maxCost * 10);
            }

        var status = assignment.Solve();

        // Any non-optimal status raises an exception that reports the solver status, instead of
        // returning a partial match.
        if (status != Google.OrTools.Graph.LinearSumAssignment.Status.OPTIMAL)
        {
            throw new InvalidOperationException($"Не удалось найти оптимальное решение. Статус: {status}");
        }

        int[] assigned = new int[n];
        
        for (int i = 0; i < n; i++)
        {
            // A column at index m or above is padding, which means this row got no real partner.
            if (assignment.RightMate(i) >= m)
                assigned[i] = -1;
            else
                assigned[i] = assignment.RightMate(i);
        }

        // The cost is summed from the original float values, not the scaled integers, so it stays
        // in pixels.
        double minCost = 0;
        for (int i = 0; i < n; i++)
        {
            if (assigned[i] != -1)
            {
                minCost += costs[i, assigned[i]];
            }
        }
        
        return (assigned, minCost);
    }
    
    
    private class DetectedBox
    {
        public int[] Coords { get; set; }
        public string ClassName { get; set; }
        public int OriginalIndex { get; set; }
    }
 
    /// <summary>
    /// Groups boxes into lines. Tall boxes are joined along x and wide boxes along y. The result
    /// maps each line's bounding box to its member boxes.
    /// </summary>
    private static Dictionary<List<int>, List<List<int>>> MergeBoxesIntoLines(List<int[]> boxes, Size size)
    {
        // --- 1. Определение горизонтальной и вертикальной компонент строки ---
        
        // Разделяем боксы на те, что стоят "вертикально" (высота > ширина) и "горизонтально"
        var verticalBoxes = boxes.Where(box => box[3] > box[2]).ToList();
        var horizontalBoxes = boxes.Where(box => box[3] <= box[2]).ToList();

        // --- 2. Определение границ и сопоставления ---
        
        // Список для пар объединения вертикальных боксов
        var mayBeMergedVertical = new List<Tuple<int, int>>();

        // Итерация по всем парам вертикальных боксов
        for (int i = 0; i < verticalBoxes.Count; i++)
        {
            // Координаты и размеры первого бокса
            var x = verticalBoxes[i][0];
            var y = verticalBoxes[i][1];
            var w = verticalBoxes[i][2]; // Ширина
            var h = verticalBoxes[i][3]; // Высота

            var xMax = x + w;
            var yMax = y + h;
            
            for (int j = i + 1; j < verticalBoxes.Count; j++)
            {
                // Координаты и размеры второго бокса
                var xNext = verticalBoxes[j][0];
                var yNext = verticalBoxes[j][1];
                var wNext = verticalBoxes[j][2];
                var hNext = verticalBoxes[j][3];

                var xMaxNext = xNext + wNext;
                var yMaxNext = yNext + hNext;

                // 2.1. Вычисление дистанции между линейными боксами (расстояние между отрезками Y)
                var distY = LineSegmentDistance(y, yMax, yNext, yMaxNext);

                // Если distY не меньше 15% высоты изображения, боксы считаются далекими
                if (1 - distY / (size.Height*0.15)<= 0)
                    continue;

                // 2.2. Вычисление перекрытия отрезков (коэффициент перекрытия X)
                var intersectionLength = 0.0;

                // The overlap ratio is the distance from the later interval's start to the earlier
                // interval's end, divided by the combined span. Intervals that do not touch give
                // 0.
                if (x <= xNext && xNext <= xMax)
                {
                    intersectionLength = (double)Math.Abs(xNext - xMax)
                                         / (Math.Max(xMax, xMaxNext) -
                                            Math.Min(x, xNext));
                }
                else if (xNext <= x && x <= xMaxNext)
                {
                    intersectionLength = (double)Math.Abs(x - xMaxNext)
                                         / (Math.Max(xMax, xMaxNext) -
                                            Math.Min(x, xNext));
                }

                // The score is the closeness in y times the overlap ratio. For example, with
                // height 1000 and distY 30, closeness is 1 − 30/150 = 0.8, and with overlap 0.6
                // that gives 0.48, which is above 0.4, so the pair joins.
                var distAgreementY = Math.Max(0, Math.Min(1, 1 - distY / (size.Height * 0.15) )) * intersectionLength;
                if (distAgreementY > 0.4)
                {
                    mayBeMergedVertical.Add(new Tuple<int, int>(i, j));  
                }
            }
        }
        
        // --- 3. Аналогичный процесс для горизонтальных боксов ---
        var mayBeMergedHorizontal = new List<Tuple<int, int>>();
        
        for (int i = 0; i < horizontalBoxes.Count; i++)
        {
            var x = horizontalBoxes[i][0];
            var y = horizontalBoxes[i][1];
            var w = horizontalBoxes[i][2];
            var h = horizontalBoxes[i][3];

            var xMax = x + w;
            var yMax = y + h;
            
            for (int j = i + 1; j < horizontalBoxes.Count; j++)
            {
                var xNext = horizontalBoxes[j][0];
                var yNext = horizontalBoxes[j][1];
                var wNext = horizontalBoxes[j][2];
                var hNext = horizontalBoxes[j][3];

                var xMaxNext = xNext + wNext;
                var yMaxNext = yNext + hNext;

                // Вычисление дистанции между горизонтальными боксами (расстояние между отрезками X)
                var distX = LineSegmentDistance(x, xMax, xNext, xMaxNext);
                
                // Horizontal boxes use a tighter limit of 7% of the image width on the gap along
                // x.
                if (1 - distX / (size.Width * 0.07) <= 0)
                    continue; 
                    
                // Вычисление перекрытия отрезков (коэффициент перекрытия Y)
                var intersectionLength = 0.0;

                if (y <= yNext && yNext <= yMax)
                {
                    intersectionLength = (double)Math.Abs(yNext - yMax)
                                         / (Math.Max(yMax, yMaxNext) -
                                            Math.Min(y, yNext));
                }
                else if (yNext <= y && y <= yMaxNext)
                {
                    intersectionLength = (double)Math.Abs(y - yMaxNext)
                                         / (Math.Max(yMax, yMaxNext) -
                                            Math.Min(y, yNext));
                }

                // Same score as for vertical boxes, with the roles of x and y swapped.
                var distAgreementX = Math.Max(0, Math.Min(1, 1 - distX / (size.Width * 0.07) )) * intersectionLength;
                if (distAgreementX > 0.4)
                {
                    mayBeMergedHorizontal.Add(new Tuple<int, int>(i, j));   
                }
            }
        }

        // --- 4. Объединение пересекающихся групп в строки ---
        
        var verticalSetIndices = mayBeMergedVertical.SelectMany(tuple => new[] { tuple.Item1, tuple.Item2 }).ToHashSet();
        // Boxes with no partner are added as self-pairs, so every box still becomes a line of its
        // own.
        for (int i = 0; i < verticalBoxes.Count; i++)
        {
            if (!verticalSetIndices.Contains(i))
            {
                mayBeMergedVertical.Add(new Tuple<int, int>(i, i));
            }
        }
        
        var horizontalSetIndices = mayBeMergedHorizontal.SelectMany(tuple => new[] { tuple.Item1, tuple.Item2 }).ToHashSet();
        for (int i = 0; i < horizontalBoxes.Count; i++)
        {
            if (!horizontalSetIndices.Contains(i))
            {
                mayBeMergedHorizontal.Add(new Tuple<int, int>(i, i));
            }
        }

        // Each pair becomes a set of indices, and sets that share an index are then merged, so any
        // chain of pairs forms one line.
        var verticalGroups = mayBeMergedVertical.Select(tuple => new HashSet<int> { tuple.Item1, tuple.Item2 }).ToList();
        var horizontalGroups = mayBeMergedHorizontal.Select(tuple => new HashSet<int> { tuple.Item1, tuple.Item2 }).ToList();

        verticalGroups = CombineAdjacentBoxesIntoLines(verticalGroups);
        horizontalGroups = CombineAdjacentBoxesIntoLines(horizontalGroups);

        // List<int> keys are compared by reference, so lines never overwrite each other even when
        // their bounding boxes are equal.
        var res = new Dictionary<List<int>, List<List<int>>>();

        foreach (var group in verticalGroups)
        {
            var line = group.Select(i => verticalBoxes[i].ToList()).ToList();
            var box = BoxesUnion(line);
            var lineBoxesSorted = line.OrderBy(box => box[1]).ToList(); // ascend of y
            res[box] = lineBoxesSorted;
        }
        
        foreach (var group in horizontalGroups)
        {
            var line = group.Select(i => horizontalBoxes[i].ToList()).ToList();
            var box = BoxesUnion(line);
            var lineBoxesSorted = line.OrderBy(box => box[0]).ToList(); // ascend of x
            res[box] = lineBoxesSorted;
        }
        
        return res;
    }

    /// <summary>
    /// Repeatedly merges sets that share an index until a full pass changes nothing. For example,
    /// {0,1},{2,3},{1,2} gives {0,1,2},{2,3} after the first pass and {0,1,2,3} after the second.
    /// The passed list is modified in place.
    /// </summary>
    private static List<HashSet<int>> CombineAdjacentBoxesIntoLines(List<HashSet<int>> lines)
    {
        bool changed = true;
        while (changed)
        {
            changed = false;
            var newLines = new List<HashSet<int>>();

            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i] == null || lines[i].Count == 0)
                    continue;

                var currentLine = new HashSet<int>(lines[i]);

                for (int j = i + 1; j < lines.Count; j++)
                {
                    if (lines[j] != null && lines[j].Count > 0)
                    {
                        var intersection = new HashSet<int>(currentLine);
                        intersection.IntersectWith(lines[j]);

                        if (intersection.Count > 0)
                        {
                            currentLine.UnionWith(lines[j]);
                            // Absorbed sets are emptied rather than removed, so the loop indices
                            // stay valid. Empty sets are skipped and left out of the next pass.
                            lines[j] = new HashSet<int>();
                            changed = true;
                        }
                    }
                }

                newLines.Add(currentLine);
            }
            lines = newLines;
        }

        return lines;
    }

    /// <summary>
    /// Returns the gap between two closed intervals, or 0 when they overlap or touch. For example,
    /// [0,10] and [15,20] give min(15, 20, 5, 10) = 5.
    /// </summary>
    private static int LineSegmentDistance(int a1, int a2, int b1, int b2)
    {
        if ((a1 <= b1 && b1 <= a2) || (b1 <= a1 && a1 <= b2))
            return 0;
        
        return Math.Min(Math.Min(Math.Abs(a1 - b1), Math.Abs(a1 - b2)),
                        Math.Min(Math.Abs(a2 - b1), Math.Abs(a2 - b2)));
    }

    /// <summary>
    /// Returns the bounding rectangle as x, y, width, height. A single four-element box is returned
    /// as is, while a single longer box is cut down to those four values. For example, [0,0,10,10]
    /// and [20,5,10,10] give [0,0,30,15].
    /// </summary>
    private static List<int> BoxesUnion(List<List<int>> boxes)
    {
        if (boxes.Count == 1 && boxes[0].Count == 4)
        {
            return boxes[0];
        }
        
        var xMin = boxes.Min(b => b.ElementAt(0)); // min(b[0] for b in boxes)
        var yMin = boxes.Min(b => b.ElementAt(1)); // min(b[1] for b in boxes)
        
        var xMax = boxes.Max(b => b.ElementAt(0) + b.ElementAt(2)); // max(b[0] + b[2] for b in boxes)
        var yMax = boxes.Max(b => b.ElementAt(1) + b.ElementAt(3)); // max(b[1] + b[3] for b in boxes)
        
        return [xMin, yMin, xMax - xMin, yMax - yMin];
    }

    /// <summary>
    /// Only x and y are rewritten, in the copy returned by DeepClone. Width, height and any later
    /// elements stay as they were. For example, with width 1000, x = 100 and w = 200 give a new x
    /// of 700.
    /// </summary>
    private static int[][] RotateBoxes180(int[][] boxes, Size size)
    {
        int width = size.Width;
        int height = size.Height;

        var res = boxes.DeepClone();

        for (int i = 0; i < boxes.Length; i++)
        {
            int x = boxes[i][0];
            int y = boxes[i][1];
            int w = boxes[i][2];
            int h = boxes[i][3];
            
            res[i][0] = width - x - w;
            res[i][1] = height - y - h;
        }
        
        return res;
    }
}
