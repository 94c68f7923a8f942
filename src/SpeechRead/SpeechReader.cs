/*
 * Reads text aloud with the system voice (System.Speech) for the reader's read-aloud commands:
 * Read starts a new text, and the play, pause and stop actions resume, pause or end it.
 */
using System;
using System.Speech.Synthesis;
using TormeRa.Infractructure;

namespace TormeRa.SpeechRead
{
    public class SpeechReader
    {
        private readonly SpeechSynthesizer m_synthesizer = new SpeechSynthesizer();

        /// <summary>
        /// Raised when the whole text has been spoken (not when it was stopped).
        /// </summary>
        public event EventHandler ReadingFinished;

        public SpeechReader()
        {
            m_synthesizer.SpeakCompleted += OnSpeakCompleted;
        }

        public void Read(string text)
        {
            Stop();
            if (String.IsNullOrWhiteSpace(text))
            {
                ReadingFinished?.Invoke(this, EventArgs.Empty);
                return;
            }

            m_synthesizer.SpeakAsync(text);
        }

        public void ApplyAction(SynthesizerAction action)
        {
            switch (action)
            {
                case SynthesizerAction.Play:
                    if (m_synthesizer.State == SynthesizerState.Paused)
                    {
                        m_synthesizer.Resume();
                    }
                    break;
                case SynthesizerAction.Pause:
                    if (m_synthesizer.State == SynthesizerState.Speaking)
                    {
                        m_synthesizer.Pause();
                    }
                    break;
                case SynthesizerAction.Stop:
                    Stop();
                    break;
            }
        }

        /// <summary>
        /// A paused synthesizer keeps its queue until resumed, so it is resumed before cancelling.
        /// </summary>
        private void Stop()
        {
            if (m_synthesizer.State == SynthesizerState.Paused)
            {
                m_synthesizer.Resume();
            }
            m_synthesizer.SpeakAsyncCancelAll();
        }

        private void OnSpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                ReadingFinished?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
