using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TormeRa.Infractructure
{
    public class EpubCfi
    {
        private const int ELEMENT = 1;
        private const int CHARACTER_OFFSET = 2;
        private const int TEMPORAL_OFFSET = 3;
        private const int SPATIAL_OFFSET_X = 4;
        private const int SPATIAL_OFFSET_Y = 5;
        private const int ASSERTION = 6;
        private const int INDIRECTION = 7;
        private const string CFI_REGEX = "\\/(\\d*)(?:(?:(?<!@\\d{0,10}(?:\\.\\d{0,10})?):(\\d*))|(?:~(\\d*(?:\\.\\d*)?))|(?:@(\\d*(?:\\.\\d*)?):(\\d*(?:\\.\\d*)?))|(?:\\[(\\w*)\\])|(!))*";
        private static Regex _pattern = new Regex(CFI_REGEX, RegexOptions.Compiled);
        private string cfi;
        private List<EpubNode> nodes;

        public EpubCfi(string cfi)
        {
            this.cfi = cfi;
        }


        public List<EpubNode> getNodes()
        {
            if (nodes == null)
            {
                processCFI();
            }
            return nodes;
        }

        /**
         * Returns value of cfi without prefix #epubcfi()
         * */
        public string ToStringWithoutPrefix()
        {
            return cfi;
        }

        /** Returns the full CFI expression including the 'epubcfi()' prefix.
         */
        public string FullCfi()
        {
            return $"#epubcfi({cfi})";
        }

        /** Calculate CFI nodes from cfi. */
        private void processCFI()
        {
            nodes = new List<EpubNode>();
            var match = _pattern.Match(cfi);
            while (match.Success)
            {
                var node = new EpubNode();
                node.setElement(int.Parse(match.Groups[ELEMENT].Value, System.Globalization.CultureInfo.InvariantCulture));
                node.setCharacterOffset(match.Groups[CHARACTER_OFFSET].Value);
                node.setSpatialOffsetX(match.Groups[SPATIAL_OFFSET_X].Value);
                node.setSpatialOffsetY(match.Groups[SPATIAL_OFFSET_Y].Value);
                node.setTemporalOffset(match.Groups[TEMPORAL_OFFSET].Value);
                node.setAssertion(match.Groups[ASSERTION].Value);
                node.setRedirection(match.Groups[INDIRECTION].Value);
                nodes.Add(node);
                match = match.NextMatch();
            }
        }

        /** Compares one CFI against another. Method implements a depth-first
            * comparison. CFIs are first compared by element. If the elements
            * are equal, the next element in each nodes list is compared. This
            * comparison continues until CFIs are found to differ (as in "greater than" or,
            * "less than") or the final element is reached. If the CFIs
            * differ, the value of the corresponding string comparison ('1' or '-1')
            * is immediately returned. If the final element of both nodes lists are
            * reached and all preceding elements are equal, the length of each
            * nodes list is compared. The node list with the greater length
            * is deemed greater.
            * @param epubCfi The CFI that's being compared against this one.
            * @returns "1" if 'this' is greater than the target, '-1' if it's less than the target, or '0' if the CFIs are equivalent.
            * */
        public int compareTo(EpubCfi epubCfi)
        {
            var source = getNodes();
            var target = epubCfi.getNodes();

            int maxDepth = source.Count < target.Count ? source.Count : target.Count;
            for (int i = 0; i < maxDepth; i++)
            {
                var sourceNode = source[i];
                var targetNode = target[i];

                if (sourceNode.getElement() > targetNode.getElement())
                {
                    return 1;
                }
                else if (sourceNode.getElement() < targetNode.getElement())
                {
                    return -1;
                }
                else if (i == maxDepth - 1)
                { //now compare offsets (in last nodes)

                    if (source.Count > target.Count)
                    { //extra child node
                        return 1;
                    }
                    else if (source.Count < target.Count)
                    { //extra child node
                        return -1;
                    }
                    else
                        return sourceNode.compareTo(targetNode);

                }
            }
            return source.Count.CompareTo(target.Count);
        }
    }
}
