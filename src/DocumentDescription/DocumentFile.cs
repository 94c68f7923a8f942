using System;

namespace TormeRa.DocumentDescription
{
    public abstract class DocumentFile
    {
        private bool m_wasDeleted;

        protected DocumentFile()
        { }

        /// <summary>
        /// Saves the content of the document. Must not be called after Delete() is called.
        /// </summary>
        protected abstract void SaveFile();
        /// <summary>
        /// Deletes the content of the document. Must not be called after Delete() is called.
        /// </summary>
        protected abstract void DeleteFile();

        public void Save()
        {
            if (m_wasDeleted)
            {
                throw new InvalidOperationException("You cannot call Save() after Delete() was called.");
            }
            SaveFile();
        }

        public void Delete()
        {
            if (m_wasDeleted)
            {
                throw new InvalidOperationException("You cannot call Delete() again after Delete() was called.");
            }
            DeleteFile();
            m_wasDeleted = true;
        }
    }
}
