/*
 * Puts text boxes, each an int array starting with x, y, width and height, into reading order.
 * OrderBoxes runs the pipeline: boxes are chained into rows by vertical overlap, sorted left to
 * right, cut at wide horizontal gaps, and grouped into paragraphs. ReadingOrderSort then orders
 * the lines inside each paragraph and the paragraphs themselves. The median box width and height
 * set the gap thresholds, so the splitting follows the text size. The result gives each box's
 * place as a paragraph, line and position triple, and the same triple is written back into the
 * input boxes.
 */
namespace Cyriren.AI.OCR.Services
{
    internal class BoxesSorter
    {
        /// <summary>
        /// Both returned lists run in reading order with one entry per input box. The first holds
        /// the original box index and the second holds the paragraph, line and in-line position
        /// given to that box. The input array is modified, so each box needs at least seven
        /// entries.
        /// </summary>
        public (List<int>, List<(int, int, int)>) OrderBoxes(int[][] boxes)
        {
            // Returning early keeps GroupBoxesIntoLines and CalculateMedian from reading the first
            // element of an empty list.
            if (boxes.Length == 0)
                return (new List<int>(), new List<(int, int, int)>());

            var lines = GroupBoxesIntoLines(boxes);

            // SplitLines measures gaps between neighbours, so each line must be sorted by left
            // edge first.
            lines = lines.Select(line => line.OrderBy(i => boxes[i][0]).ToList()).ToList();

            var widthMedian = CalculateMedian(boxes.Select(b => b[2]).ToList());
            var heightMedian = CalculateMedian(boxes.Select(b => b[3]).ToList());


            // A gap of at least half the median width splits a line. With a median width of 50,
            // boxes 30 units apart end up in separate lines, while boxes 20 units apart stay
            // together.
            var splitedLines = SplitLines(lines, boxes, widthMedian / 2);

            var paragraphs = GroupLinesIntoParagraphs(splitedLines, boxes, heightMedian);


            // Applies ReadingOrderSort's permutation to each paragraph: position idx takes the
            // line ranked idx-th. The lines are already in top-y order, which ReadingOrderSort
            // relies on.
            paragraphs = paragraphs.Select(plines =>
                plines.Select((_, idx) => plines[ReadingOrderSort(plines.Select(lb => lb.Item1).ToList())[idx]])
                     .ToList()).ToList();

            var quickBoxes = paragraphs.Select(p => BoxesUnion(p.Select(lb => lb.Item1).ToList()))
                                          .ToList();

            // Paragraphs are put in top-y order together with their boxes, so the reading-order
            // indexes below point at the same paragraphs in both lists.
            var topOrder = Enumerable.Range(0, quickBoxes.Count).OrderBy(i => quickBoxes[i][1]).ToList();
            quickBoxes = topOrder.Select(i => quickBoxes[i]).ToList();
            paragraphs = topOrder.Select(i => paragraphs[i]).ToList();

            var paragraphOrder = ReadingOrderSort(quickBoxes);

            paragraphs = paragraphOrder.Select(idx => paragraphs[idx]).ToList();

            var finalLinesOrder = new List<int>();
            var reorederedIndexes = new List<(int paragraphIdx, int lineIdx, int idx)>();


            for (var paragraphIdx = 0; paragraphIdx < paragraphs.Count; paragraphIdx++)
            {
                for (var lineIdx = 0; lineIdx < paragraphs[paragraphIdx].Count; lineIdx++)
                {
                    // The line's union box is not used here; lineBoxes keeps the left-to-right
                    // order set before splitting.
                    var (line, lineBoxes) = paragraphs[paragraphIdx][lineIdx];

                    for (var idx = 0; idx < lineBoxes.Count; idx++)
                    {
                        finalLinesOrder.Add(lineBoxes[idx]);
                        reorederedIndexes.Add((paragraphIdx, lineIdx, idx));
                        // Entries 4, 5 and 6 of each input box are overwritten with the same
                        // triple stored in reorederedIndexes.
                        boxes[lineBoxes[idx]][4] = paragraphIdx;
                        boxes[lineBoxes[idx]][5] = lineIdx;
                        boxes[lineBoxes[idx]][6] = idx;
                    }
                }
            }

            return (finalLinesOrder, reorederedIndexes);
        }

        /// <summary>
        /// Returns intersection over union along the y axis only. For tops 0 and 5 with height 10
        /// each, the overlap is 5 and the combined span is 15, giving about 0.33.
        /// </summary>
        private float CalcYOverlap(int[] box1, int[] box2)
        {
            float s1 = box1[1], e1 = box1[1] + box1[3];

            float s2 = box2[1], e2 = box2[1] + box2[3];

            float y_overlap = Math.Max(0f, Math.Min(e1, e2) - Math.Max(s1, s2)) / (Math.Max(e1, e2) - Math.Min(s1, s2));

            return y_overlap;
        }

        /// <summary>
        /// Two line boxes count as close when they share more than 40% of the narrower width and
        /// their vertical gap is below yDistThr. The gap counts as zero when the boxes overlap.
        /// Widths 100 and 50 with 30 units in common give 0.6, which passes.
        /// </summary>
        private bool LinesAreClose(int[] box1, int[] box2, float yDistThr)
        {
            float x11 = box1[0], y11 = box1[1], w1 = box1[2], h1 = box1[3];
            float x21 = box2[0], y21 = box2[1], w2 = box2[2], h2 = box2[3];
            float x12 = x11 + w1, y12 = y11 + h1, x22 = x21 + w2, y22 = y21 + h2;

            float ydist = Math.Max(0f, Math.Max(y11, y21) - Math.Min(y12, y22));
            float xoverlap = Math.Max(0f, Math.Min(x12, x22) - Math.Max(x11, x21)) / Math.Min(w1, w2);

            return xoverlap > 0.4 && ydist < yDistThr;
        }

        /// <summary>
        /// Boxes are visited by top y, and each is compared only with the last box added to the
        /// newest line. With an overlap above 0.4 it joins that line; otherwise it starts a new
        /// one, and earlier lines are never reopened.
        /// </summary>
        private List<List<int>> GroupBoxesIntoLines(int[][] boxes)
        {
            var boxIdxs = Enumerable.Range(0, boxes.Length).OrderBy(i => boxes[i][1]).ToList();

            var res = new List<List<int>> { new List<int> { boxIdxs[0] } };
            for (int i = 1; i < boxes.Length; i++)
            {
                if (CalcYOverlap(boxes[res.Last().Last()], boxes[boxIdxs[i]]) > 0.4)
                    res.Last().Add(boxIdxs[i]);
                else
                    res.Add([boxIdxs[i]]);
            }

            return res;
        }

        /// <summary>
        /// Lines are visited top to bottom, and each joins the first paragraph already holding a
        /// line close to it, with eps as the vertical gap limit. Paragraphs that lie inside larger
        /// ones are then merged into them.
        /// </summary>
        private List<List<(int[], List<int>)>> GroupLinesIntoParagraphs(List<List<int>> lines, int[][] boxes, float eps)
        {
            var lineBoxes = lines.Select(line => BoxesUnion(line.Select(i => boxes[i]).ToList())).ToList();
            var sortedIndices = Enumerable.Range(0, lineBoxes.Count).OrderBy(i => lineBoxes[i][1]).ToList();
            lineBoxes = sortedIndices.Select(i => lineBoxes[i]).ToList();
            lines = sortedIndices.Select(i => lines[i]).ToList();

            var paragraphs = new List<List<(int[], List<int>)>>
            {
                new List<(int[], List<int>)> { (lineBoxes[0], lines[0]) }
            };

            for (int i = 1; i < lineBoxes.Count; i++)
            {
                bool added = false;
                var lb = lineBoxes[i];

                foreach (var p in paragraphs)
                {
                    if (p.Any(b => LinesAreClose(lb, b.Item1, eps)))
                    {
                        p.Add((lb, lines[i]));
                        added = true;
                        break;
                    }
                }

                if (!added)
                    paragraphs.Add([(lb, lines[i])]);
            }


            var paragraphBoxes = paragraphs.Select(p => BoxesUnion(p.Select(lb => lb.Item1).ToList())).ToList();
            // Smallest paragraphs come first, so each moves into the smallest larger one that
            // holds it.
            var idxsByArea = Enumerable.Range(0, paragraphs.Count)
                                  .OrderBy(i => paragraphBoxes[i][2] * paragraphBoxes[i][3])
                                  .ToList();
            // Folded paragraphs are removed only after the loop, so the indexes in idxsByArea stay
            // valid while it runs.
            var mergedIdxs = new List<int>();

            for (var i = 0; i < idxsByArea.Count; i++)
            {
                var idx1 = idxsByArea[i];
                for (var j = i + 1; j < idxsByArea.Count; j++)
                {
                    var idx2 = idxsByArea[j];

                    var intersectionArea = CalcIntersectionArea(paragraphBoxes[idx1], paragraphBoxes[idx2]);
                    // iom divides the overlap by the area of idx1, which is never larger than
                    // idx2's. Above 0.8, idx1 counts as lying inside idx2.
                    var iom = intersectionArea / (paragraphBoxes[idx1][2] * paragraphBoxes[idx1][3]);

                    if (iom > 0.8)
                    {
                        if (!mergedIdxs.Contains(idx1))
                            mergedIdxs.Add(idx1);

                        paragraphs[idx2].AddRange(paragraphs[idx1]);

                        // Recomputing idx2's box lets later checks see the grown paragraph.
                        paragraphBoxes[idx2] = BoxesUnion(paragraphs[idx2].Select(lb => lb.Item1).ToList());
                        break;
                    }
                }
            }

            // Removing in descending order keeps the smaller indexes still to be removed valid.
            foreach (var idx in mergedIdxs.OrderByDescending(x => x))
            {
                paragraphs.RemoveAt(idx);
                paragraphBoxes.RemoveAt(idx);
            }

            // ReadingOrderSort groups only consecutive boxes, so each paragraph's lines are handed
            // back in top-y order.
            return paragraphs.Select(p => p.OrderBy(x => x.Item1[1]).ToList()).ToList();
        }

        /// <summary>
        /// Returns a permutation of indexes into boxes, which are expected in top-y order. A box
        /// joins the current row when its vertical IoU with any box already there exceeds 0.2;
        /// otherwise it opens a new row. Index 0 always seeds the first row, so callers pass at
        /// least one box.
        /// </summary>
        private List<int> ReadingOrderSort(List<int[]> boxes)
        {
            var sortedLines = new List<List<int>> { new List<int> { 0 } };

            for (int i = 1; i < boxes.Count; i++)
            {
                if (sortedLines.Last().Any(j => CalcYOverlap(boxes[i], boxes[j]) > 0.2))
                    sortedLines.Last().Add(i);
                else
                    sortedLines.Add(new List<int> { i });
            }

            var reorderedIdxs = new List<int>();
            foreach (var idxs in sortedLines)
            {
                if (idxs.Count == 1)
                {
                    reorderedIdxs.Add(idxs[0]);
                }
                else
                {
                    // Boxes in a shared row are ordered by x plus y. A box at x 50, y 40 (key 90)
                    // comes before one at x 100, y 10 (key 110).
                    reorderedIdxs.AddRange(idxs.OrderBy(x => boxes[x][0] + boxes[x][1]));
                }
            }

            return reorderedIdxs;
        }

        private List<List<int>> SplitLines(List<List<int>> lines, int[][] boxes, float eps)
        {
            var newLines = new List<List<int>>();

            foreach (var line in lines)
            {
                var newLine = new List<int> { line[0] };

                for (var i = 1; i < line.Count; i++)
                {
                    // The gap is the box's left edge minus the previous box's right edge. A box at
                    // 10 with width 40 ends at 50, so a next box at 80 leaves a gap of 30.
                    if (boxes[line[i]][0] - boxes[line[i - 1]][0] - boxes[line[i - 1]][2] >= eps)
                    {
                        newLines.Add(newLine);
                        newLine = [line[i]];
                    }
                    else
                    {
                        newLine.Add(line[i]);
                    }
                }

                // The last piece is added after the loop, so every input line yields at least one
                // output line.
                newLines.Add(newLine);
            }

            return newLines;
        }

        private float CalculateMedian(List<int> arr)
        {
            // Sorts in place; callers pass fresh lists built by ToList. For [4, 1, 3, 2] the
            // middle pair gives 2.5, and for [5, 1, 3] the result is 3.
            arr.Sort();
            var mid = arr.Count / 2;
            return arr.Count % 2 == 1 ? arr[mid] : ((arr[mid] + arr[mid - 1]) / 2f);
        }

        /// <summary>
        /// Returns only x, y, width and height of the enclosing rectangle. Boxes (0,0,10,10) and
        /// (20,5,10,10) give [0, 0, 30, 15].
        /// </summary>
        private int[] BoxesUnion(List<int[]> boxes)
        {
            var minX = boxes.Min(b => b[0]);
            var minY = boxes.Min(b => b[1]);
            var maxX = boxes.Max(b => b[0] + b[2]);
            var maxY = boxes.Max(b => b[1] + b[3]);

            return [minX, minY, maxX - minX, maxY - minY];
        }

        private float CalcIntersectionArea(int[] box1, int[] box2)
        {
            float x1 = Math.Max(box1[0], box2[0]);
            float y1 = Math.Max(box1[1], box2[1]);
            float x2 = Math.Min(box1[0] + box1[2], box2[0] + box2[2]);
            float y2 = Math.Min(box1[1] + box1[3], box2[1] + box2[3]);

            // Touching or separate rectangles yield zero instead of a negative area.
            if (x2 <= x1 || y2 <= y1)
                return 0f;

            return (x2 - x1) * (y2 - y1);
        }
    }
}
