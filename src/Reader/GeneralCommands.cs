/*
 * Creates three app-wide routed commands once, in the static constructor, and exposes them as
 * read-only properties so every window binds to the same instances. Exit gets Alt+F4 and Help gets
 * F1 as input gestures, so those keys raise the command wherever a binding for it is in reach.
 * About has no shortcut and only runs from elements that invoke it.
 */
using System.Windows.Input;

namespace TormeRa.Reader
{
  /// <summary>
  /// Holds references to instances of commands that are used in different parts of our product.
  /// </summary>
  public static class GeneralCommands
  {
    private static readonly RoutedCommand s_exitCommand;
    public static RoutedCommand ExitCommand
    {
      get
      {
        return s_exitCommand;
      }
    }

    private static readonly RoutedCommand s_helpCommand;
    public static RoutedCommand HelpCommand
    {
      get
      {
        return s_helpCommand;
      }
    }

    private static readonly RoutedCommand s_aboutCommand;
    public static RoutedCommand AboutCommand
    {
      get
      {
        return s_aboutCommand;
      }
    }

    static GeneralCommands()
    {
      s_exitCommand = new RoutedCommand("ExitCommand", typeof(GeneralCommands));
      var exitGesture = new KeyGesture(Key.F4, ModifierKeys.Alt);
      s_exitCommand.InputGestures.Add(exitGesture);

      s_helpCommand = new RoutedCommand("HelpCommand", typeof(GeneralCommands));
      var helpGesture = new KeyGesture(Key.F1);
      s_helpCommand.InputGestures.Add(helpGesture);

      s_aboutCommand = new RoutedCommand("AboutCommand", typeof(GeneralCommands));
    }
  }
}
