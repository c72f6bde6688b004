/*
 * Lists the app's five sections, from Home through Stats.
 */
using System.Windows.Controls;

namespace Ixletec.App;

public enum Section { Home, Live, Notes, Dictionary, Stats }
