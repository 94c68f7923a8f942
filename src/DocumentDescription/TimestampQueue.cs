namespace TormeRa.DocumentDescription
{
    using System;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// A utility class for maintaining a queue of timestamps.
    /// </summary>
    public class TimestampQueue
    {
        
        /// <summary>
        /// The size of the queue
        /// </summary>
        private const int c_queueSize = 5;

        /// <summary>
        /// The char used to separate each timestamp in the string serialization of this object.
        /// </summary>
        private const string c_itemSeparator = "|";

        /// <summary>
        /// The char used to separate the timestamps and the index in the string serialization of this object.
        /// </summary>
        private const string c_halfSeparator = "/";

        /// <summary>
        /// The actual queue
        /// </summary>
        private readonly long[] m_queue;

        /// <summary>
        /// The index at which the next timestamp should be saved.
        /// </summary>
        private int m_currentIndex;

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="stringValue">A string serialization of a TimestampQueue generated using ToString(). Could be null or empty to create a new, empty queue.</param>
        public TimestampQueue(string stringValue)
        {

            m_queue = new long[c_queueSize];

            if (string.IsNullOrEmpty(stringValue))
            {
                for (int i = 0; i < m_queue.Length; ++i)
                {
                    m_queue[i] = 0;
                }

                m_currentIndex = 0;
            }
            else
            {
                string[] parts = stringValue.Split(new string[] { c_halfSeparator }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length != 2)
                {
                    throw new ArgumentException("The string passed to the constructor of TimestampQueue is not properly formatted.");
                }

                string[] queueParts = parts[0].Split(new string[] { c_itemSeparator }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < m_queue.Length; ++i)
                {
                    if (i < queueParts.Length)
                    {
                        long value;

                        if (!long.TryParse(queueParts[i], out value))
                        {
                            throw new ArgumentException("The string passed to the constructor of TimestrampQueue contains a number that cannot be parsed.");
                        }

                        m_queue[i] = value;

                    }
                    else
                    {
                        m_queue[i] = 0;
                    }
                }

                int index;

                if (!int.TryParse(parts[1], out index))
                {
                    throw new ArgumentException("The string passed to the constructor of TimestampQueue contains an index that cannot be parsed.");
                }

                m_currentIndex = index;
            }
        }

        /// <summary>
        /// Save a timestamp in the queue, replacing the oldest one.
        /// </summary>
        /// <param name="timestamp">The timestamp.</param>
        public void EnqueueTimestamp(long timestamp)
        {
            lock (this)
            {
                m_queue[m_currentIndex] = timestamp;
                m_currentIndex++;

                if (m_currentIndex >=m_queue.Length)
                {
                    m_currentIndex = 0;
                }
            }
        }

        /// <summary>
        /// Return true is the specified timestamp has been enqueued previously.
        /// </summary>
        /// <param name="timestamp">The timestamp..</param>
        public bool IsTimestrampPresent(long timestamp)
        {
            lock (this)
            {
                return m_queue.Any(l => l == timestamp);
            }
        }

        /// <summary>
        /// Return a string serialization of the queue which can then be deserialized by the constructor.
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();

            if (m_queue.Length == 0)
            {
                return string.Empty;
            }

            result.Append(m_queue[0].ToString());

            for (int i = 1; i < m_queue.Length; ++i)
            {
                result.Append(c_itemSeparator);
                result.Append(m_queue[i].ToString());
            }

            result.Append(c_halfSeparator);
            result.Append(m_currentIndex.ToString());

            return result.ToString();
        }
    }
}
