/*
 * Base for page zoom handlers. It remembers the last zoom mode the user picked and leaves
 * rendering and zoom levels to derived classes. A new manager takes that mode from the manager it
 * replaces, or from the persistent settings when there is none, then calls the derived
 * InitializeZoomMode and UpdateZoomModeIndicator. SwitchZoomMode writes the choice back to the
 * settings so it is kept for later sessions.
 */
using System;
using System.Linq;
using TormeRa.DocumentDescription;
using TormeRa.Interop;
using TormeRa.Pages;
using TormeRa.Controls;
using System.Windows.Controls;
using System.Windows;
using TormeRa.Settings;

namespace TormeRa.Reader
{
  /// <summary>
  /// Base class for managing the zoom mode and zoom level of a document page.
  /// </summary>
  public abstract class ZoomManager
  {
    protected abstract Nullable<ZoomModes> InitializeZoomMode();
    protected abstract void UpdateZoomModeIndicator(ZoomManager previousZoomManager);

    public Nullable<ZoomModes> ZoomMode { get; protected set; }
    public ZoomModes LastSelectedZoomMode { get; private set; }
    
    /// <summary>
    /// The two abstract calls below run inside this base constructor, before any derived
    /// constructor body. Overrides can therefore rely on m_document, m_documentPage and
    /// LastSelectedZoomMode, but not on fields that the derived class sets in its own constructor.
    /// </summary>
    public ZoomManager(ZoomManager previousZoomManager, Document document, IDocumentPage documentPage)
    {
        m_document = document;
        m_documentPage = documentPage;
        // Update zoom mode according to previous setting
        if (previousZoomManager != null)
        {
            LastSelectedZoomMode = previousZoomManager.LastSelectedZoomMode;
        }
        else
        {
            // Initialize zoom mode from persistent settings
            LastSelectedZoomMode = (PersistentSettings.Instance.LastZoomMode != null) ? (ZoomModes)PersistentSettings.Instance.LastZoomMode : default(ZoomModes);
        }

        ZoomMode = InitializeZoomMode();
        UpdateZoomModeIndicator(previousZoomManager);
    }
    
    /// <summary>
    /// Switches the zoom mode and stores it as the last selected one in the persistent settings.
    /// </summary>
    public virtual void SwitchZoomMode(ZoomModes zoomMode)
    {
      LastSelectedZoomMode = zoomMode;
      PersistentSettings.Instance.LastZoomMode = LastSelectedZoomMode;
    }
    
    public abstract void SwitchZoomLevel(string zoomLevelStr);
    
    protected readonly Document m_document;
    protected readonly IDocumentPage m_documentPage;
    
    public abstract void UpdatePageRender();
    public abstract void ResizeImage();

    public abstract void IncreaseZoomLevel(int numberOfSteps=1);
    public abstract void DecreaseZoomLevel(int numberOfSteps=1);
    public abstract void InitializeImage();

    /// <summary>
    /// The overloads that take a double do nothing in this class; only an override gives fractional
    /// steps an effect.
    /// </summary>
    public virtual void IncreaseZoomLevel(double numberOfSteps)
    {
    }
    public virtual void DecreaseZoomLevel(double numberOfSteps)
    {
    }
  }
}
