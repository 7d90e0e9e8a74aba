/*
 * Lists log severity levels in increasing order, from Debug to Fatal.
 */
using Rhino;
using Rhino.UI;

namespace FormaRhinoCore;

public enum Severity { Debug, Info, Warning, Error, Fatal }
