/*
 * Holds one step of a parsed EPUB CFI path: the element index plus optional character, temporal
 * and spatial offsets, an assertion and an indirection flag. Setters return the node so calls can
 * be chained. The offset setters take raw regex group text and leave the field unchanged, zero by
 * default, when the text is empty or fails to parse. EpubCfi compares element indices itself and
 * calls compareTo only for the last nodes, to order them by offset.
 */
using System.Globalization;

namespace TormeRa.Infractructure
{
    public class EpubNode
    {
        private int element;
        private int characterOffset;
        private double temporalOffset;
        private double spatialOffsetX;
        private double spatialOffsetY;
        private string assertion;
        private bool redirection;

        public int getElement()
        {
            return element;
        }

        public int getCharacterOffset()
        {
            return characterOffset;
        }

        public double getSpatialOffsetX()
        {
            return spatialOffsetX;
        }

        public double getSpatialOffsetY()
        {
            return spatialOffsetY;
        }

        public bool isRedirection()
        {
            return redirection;
        }

        /**
         * @return the temporalOffset
         */
        public double getTemporalOffset()
        {
            return temporalOffset;
        }

        /**
         * @return the assertion
         */
        public string getAssertion()
        {
            return assertion;
        }

        /**
         * @param element
         *            the element to set
         */
        public EpubNode setElement(int element)
        {
            this.element = element;
            return this;
        }

        /**
         * Set the character offset.
         * */
        public EpubNode setCharacterOffset(string characterOffset)
        {
            if (!string.IsNullOrEmpty(characterOffset))
            {
                try
                {
                    // Unlike the double offsets below, this parse uses the current culture. A
                    // value that fails, such as one too large for int, is swallowed and the
                    // previous offset is kept.
                    this.characterOffset = int.Parse(characterOffset);
                }
                catch
                {

                }
            }
            return this;
        }

        public EpubNode setTemporalOffset(string temporalOffset)
        {
            if (!string.IsNullOrEmpty(temporalOffset))
            {
                try
                {
                    // Invariant culture makes "1.5" parse the same way on machines whose decimal
                    // separator is a comma.
                    this.temporalOffset = double.Parse(temporalOffset, CultureInfo.InvariantCulture);
                }
                catch
                {
                }
            }
            return this;
        }

        /**
         * Set the spatial x offset.
         * */
        public EpubNode setSpatialOffsetX(string spatialOffsetX)
        {
            if (!string.IsNullOrEmpty(spatialOffsetX))
            {
                try
                {
                    this.spatialOffsetX = double.Parse(spatialOffsetX, CultureInfo.InvariantCulture);
                }
                catch
                {
                }
            }
            return this;
        }

        /**
         * Set the spatial y offset.
         * */
        public EpubNode setSpatialOffsetY(string spatialOffsetY)
        {
            if (!string.IsNullOrEmpty(spatialOffsetY))
            {
                try
                {
                    this.spatialOffsetY = double.Parse(spatialOffsetY, CultureInfo.InvariantCulture);
                }
                catch
                {
                }
            }
            return this;
        }

        public EpubNode setAssertion(string assertion)
        {
            this.assertion = assertion;
            return this;
        }

        public EpubNode setRedirection(string redirection)
        {
            // Only the exact text "!" marks an indirection step; an empty or null group gives
            // false.
            this.redirection = redirection != null && redirection.Equals("!");
            return this;
        }

        /// <summary>
        /// Offsets are compared in a fixed priority: character offset, then spatial Y before X,
        /// then temporal. Element indices are not compared here, so callers must already have
        /// matched them. Example: two nodes with character offset 5 and spatial Y values 10 and 20
        /// return -1.
        /// </summary>
        public int compareTo(EpubNode epubNode)
        {
            if (characterOffset != epubNode.getCharacterOffset())
                return characterOffset.CompareTo(epubNode.getCharacterOffset());

            if (spatialOffsetY != epubNode.getSpatialOffsetY())
                return spatialOffsetY.CompareTo(epubNode.getSpatialOffsetY());

            if (spatialOffsetX != epubNode.getSpatialOffsetX())
                return spatialOffsetX.CompareTo(epubNode.getSpatialOffsetX());

            if (temporalOffset != epubNode.getTemporalOffset())
                return temporalOffset.CompareTo(epubNode.getTemporalOffset());

            // Nodes that differ only in assertion or indirection count as equal.
            return 0;
        }
    }
}
