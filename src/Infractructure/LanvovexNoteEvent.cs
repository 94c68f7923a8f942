/*
 * Holds one note, highlight or bookmark event in a shape for Newtonsoft.Json. EventType and
 * NoteType are marked JsonIgnore, so the lower-case string and int properties are what get
 * serialized. FromAnnotation builds an event from an Annotation, and the NoteType setter keeps the
 * serialized noteType text in step with the enum.
 */
using TormeRa.DocumentDescription;
using TormeRa.Lanvovex;
using Newtonsoft.Json;

namespace TormeRa.Infractructure
{
  public class LanvovexNoteEvent
  {
    private LanvovexNoteType m_noteType;

    [JsonIgnore]
    public LanvovexNoteEventType EventType { get; set; }
    [JsonIgnore]
    public LanvovexNoteType NoteType
    {
      get { return m_noteType; }
      // Writing the enum also stores its name, for example notes, in noteType; assigning noteType
      // directly leaves m_noteType unchanged.
      set
      {
        m_noteType = value;
        noteType = value.ToString();
      }
    }
    public string time { get; set; }
    public string noteType { get; set; }
    public string noteText { get; set; }
    
    public int book { get; set; }
    public string bookType { get; set; }
    public string startPos { get; set; }
    
    public string startPosAdobe { get; set; }
    public string endPosAdobe { get; set; }

    public string excerpt { get; set; }

    public LanvovexNoteEvent(LanvovexNoteEventType evtType, LanvovexNoteType nType)
    {
      EventType = evtType;
      NoteType = nType;
    }

    /// <summary>
    /// Leaves NoteType at its default without touching noteType, which stays null until one of them
    /// is assigned.
    /// </summary>
    public LanvovexNoteEvent()
    { }

    /// <summary>
    /// Factory method to create LanvovexNoteEvents
    /// </summary>
    /// <param name="anno"></param>
    /// <param name="evType"></param>
    /// <param name="bookId"></param>
    /// <returns></returns>
    public static LanvovexNoteEvent FromAnnotation(Annotation anno, LanvovexNoteEventType evType, int bookId, string bookFormat)
    {
      var noteEvent = new LanvovexNoteEvent(evType, TranslateAnnotationType(anno.Type))
      {
        excerpt = anno.Excerpt,
        noteText = anno.Content,
        startPosAdobe = anno.Start,
        endPosAdobe = anno.End,
      };

      // time stays null when the annotation has no date; otherwise it holds the epoch value as
      // text.
      if (anno.Date != null)
      {
        noteEvent.time = Lanvovex.Epoch.ToEpoch(anno.Date.Value).ToString();
      }

      noteEvent.bookType = bookFormat;
      noteEvent.book = bookId;
      
      return noteEvent;
    }

    private static LanvovexNoteType TranslateAnnotationType(AnnotationType typ)
    {
      switch (typ)
      {
        case AnnotationType.Note:
          return LanvovexNoteType.notes;
        case AnnotationType.Highlight:
          return LanvovexNoteType.highlight;
        // Every AnnotationType other than Note and Highlight maps to bookmarks.
        default:
          return LanvovexNoteType.bookmarks;
      }
    }
  }
}
