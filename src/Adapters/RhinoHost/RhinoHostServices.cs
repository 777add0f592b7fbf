/*
 * Exposes host operations on the Rhino side through two adapters. The output-directory service
 * runs each get, set and browse call on the Rhino thread through RhinoThreadHelper and hands the
 * work to RhinoOutputDirectoryResolver. The file command service first resolves the document
 * output directory and normalizes the requested path against it. Only then does it open or reveal
 * the file on the Rhino thread, turning exceptions into error results instead of letting them
 * propagate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using RhinoBanana.Adapters.Platform;
using Browser = RhinoBanana.Utils.Browser;
using RhinoBanana.Adapters.Web.Api;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.RhinoHost
{
  internal sealed class RhinoDocumentOutputDirectoryService : IDocumentOutputDirectoryService
  {
    public Task<HostServiceResult<DocOutputDirResponse>> GetAsync(CancellationToken token)
    {
      return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
      {
        _ = token;
        return HostServiceResult<DocOutputDirResponse>.Ok(
          RhinoOutputDirectoryResolver.ToResponse(RhinoOutputDirectoryResolver.ReadSnapshot()));
      });
    }

    public Task<HostServiceResult<DocOutputDirResponse>> SetAsync(string outputDir, string scope, CancellationToken token)
    {
      return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
      {
        _ = token;
        return RhinoOutputDirectoryResolver.Set(outputDir, scope);
      });
    }

    /// <summary>
    /// Cancellation and plugin shutdown are checked once, on the Rhino thread, before any dialog is
    /// shown. Either one yields a successful result marked Canceled that carries the directory
    /// currently stored for the scope.
    /// </summary>
    public Task<HostServiceResult<BrowseDocOutputDirResponse>> BrowseAsync(string scope, CancellationToken token)
    {
      return RhinoThreadHelper.InvokeOnRhinoThreadAsync(() =>
      {
        if (token.IsCancellationRequested || RhinoBananaPlugIn.IsShuttingDown)
        {
          // Only a scope that normalizes to "document" reports the document directory. Every other
          // normalized scope reports the machine directory from the same snapshot.
          var normalizedScope = RhinoOutputDirectoryResolver.NormalizeScope(scope, "document");
          var snapshot = RhinoOutputDirectoryResolver.ReadSnapshot();
          return HostServiceResult<BrowseDocOutputDirResponse>.Ok(new BrowseDocOutputDirResponse
          {
            Canceled = true,
            OutputDir = normalizedScope == "document"
              ? snapshot.DocumentOutputDir
              : snapshot.MachineOutputDir,
            Scope = normalizedScope
          });
        }

        return RhinoOutputDirectoryResolver.Browse(scope);
      });
    }
  }

  internal sealed class RhinoHostFileCommandService : IHostFileCommandService
  {
    /// <summary>
    /// The document output directory is fetched first because path normalization needs it as the
    /// base directory.
    /// </summary>
    public async Task<HostServiceResult<FileCommandResponse>> OpenAsync(string path, CancellationToken token)
    {
      var docOutputDir = await DocumentFileHelper.GetDocOutputDirAsync().ConfigureAwait(false);
      var normalized = DocumentFileHelper.NormalizeOutputFilePath(path, docOutputDir, true, out var pathError, out var pathReason);
      // Rejection is decided by pathReason being non-empty, not by the returned value. When no
      // code is given, "invalid_path" is used.
      if (!string.IsNullOrEmpty(pathReason))
      {
        return HostServiceResult<FileCommandResponse>.Error(pathError ?? "invalid_path", pathReason);
      }

      try
      {
        // Awaiting the task is what surfaces exceptions thrown by Browser.Open on the Rhino thread
        // to the catch below. They become open_file_failed with the exception message.
        await RhinoThreadHelper.InvokeOnRhinoThreadAsync(() => Browser.Open(normalized)).ConfigureAwait(false);
        return HostServiceResult<FileCommandResponse>.Ok(new FileCommandResponse());
      }
      catch (Exception ex)
      {
        return HostServiceResult<FileCommandResponse>.Error("open_file_failed", ex.Message);
      }
    }

    public async Task<HostServiceResult<FileCommandResponse>> RevealAsync(string path, CancellationToken token)
    {
      var docOutputDir = await DocumentFileHelper.GetDocOutputDirAsync().ConfigureAwait(false);
      var normalized = DocumentFileHelper.NormalizeOutputFilePath(path, docOutputDir, true, out var pathError, out var pathReason);
      if (!string.IsNullOrEmpty(pathReason))
      {
        return HostServiceResult<FileCommandResponse>.Error(pathError ?? "invalid_path", pathReason);
      }

      try
      {
        // As in OpenAsync, exceptions from Browser.Reveal come back through the awaited task and
        // are reported as reveal_file_failed.
        await RhinoThreadHelper.InvokeOnRhinoThreadAsync(() => Browser.Reveal(normalized)).ConfigureAwait(false);
        return HostServiceResult<FileCommandResponse>.Ok(new FileCommandResponse());
      }
      catch (Exception ex)
      {
        return HostServiceResult<FileCommandResponse>.Error("reveal_file_failed", ex.Message);
      }
    }
  }
}
