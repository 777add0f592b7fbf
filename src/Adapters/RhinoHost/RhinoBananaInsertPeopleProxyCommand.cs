/*
 * Exposes a Rhino command that runs the interactive people-proxy placement, prints the message it
 * returns, and turns any thrown exception into a printed failure.
 */
using System;
using RhinoBanana.Adapters.Web;
using Rhino;
using Rhino.Commands;

namespace RhinoBanana.Adapters.RhinoHost;

/// <summary>
/// Inserts randomized people-proxy blocks onto picked host geometry.
/// </summary>
public class RhinoBananaInsertPeopleProxyCommand : Command
{
  public override string EnglishName => "RhinoBananaInsertPeopleProxy";

  /// <summary>
  /// The helper returns true even when the user cancels, so a cancel is reported as Success; only
  /// setup problems or exceptions give Failure.
  /// </summary>
  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    try
    {
      var success = PeopleProxySupport.InsertPeopleProxyInteractive(doc, out _, out var message);
      RhinoApp.WriteLine($"RhinoBanana: {message}");
      return success ? Result.Success : Result.Failure;
    }
    catch (Exception ex)
    {
      RhinoApp.WriteLine($"RhinoBanana: failed to insert people proxy block: {ex.Message}");
      return Result.Failure;
    }
  }
}
