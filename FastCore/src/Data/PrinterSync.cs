using System.Globalization;
using Fast.Core.Net;
using Fast.Core.Util;

namespace Fast.Core.Data;

/// <summary>
/// Push on every save, last write wins on updated_at, and a row missing on the server
/// is only deleted when it came from the server and has no unsent changes, so a print
/// point saved during an outage is never thrown away.
/// </summary>
public sealed class PrinterSync
{
  private PrinterRepository _repository;
  private FastApi _api;
  private DeviceCredentials _credentials;
  private const string Tag = nameof(PrinterSync);

  /// <summary>
  /// The repository locks only single calls. This serialises whole push and pull sequences so a
  /// merge never interleaves with a push.
  /// </summary>
  private readonly SemaphoreSlim _lock = new(1, 1);

  public PrinterSync(PrinterRepository repository, FastApi api, DeviceCredentials credentials)
  {
    _repository = repository;
    _api = api;
    _credentials = credentials;
  }

  public async Task<bool> Save(Printer printer)
  {
    // The row is stored locally and marked dirty before any network call, so it survives an
    // unpaired device or a failed push and goes up on the next Pull.
    var id = _repository.Save(printer with { Dirty = true, UpdatedAt = Now() });
    // Read back to get the id the repository assigned.
    var stored = _repository.GetById(id);
    if (stored is null)
    {
      return false;
    }
    if (!_credentials.IsPaired)
    {
      return false;
    }

    await _lock.WaitAsync();
    try
    {
      // A pull that held the lock meanwhile may have pushed the row and given it a server id, so
      // it is read again rather than pushed a second time as a new printer.
      return await Push(_repository.GetById(id) ?? stored);
    }
    finally
    {
      _lock.Release();
    }
  }

  public async Task Delete(Printer printer)
  {
    _repository.Delete(printer.Id);
    if (!printer.ServerId.HasValue || !_credentials.IsPaired)
    {
      return;
    }

    try
    {
      await _api.RemovePrinter(printer.ServerId!.Value);
    }
    catch (Exception error)
    {
      Log.Warn(Tag, "Delete did not reach the server", error);
      // Kept so the next Pull sends it again instead of merging the printer back in.
      _repository.SetPendingDelete(printer.ServerId!.Value, true);
    }
  }

  public async Task SetDefault(long id)
  {
    _repository.SetDefault(id);
    if (!_credentials.IsPaired)
    {
      // Every row is marked dirty because the default flag moved on all of them, and each is
      // pushed on the next Pull.
      foreach (var printer in _repository.All())
      {
        _repository.Save(printer with { Dirty = true, UpdatedAt = Now() });
      }
      return;
    }

    await _lock.WaitAsync();
    try
    {
      // A pull that held the lock meanwhile merged the server's old default back in.
      _repository.SetDefault(id);
      // The crown belongs to one printer everywhere, so move it on all of them.
      var now = Now();
      foreach (var printer in _repository.All())
      {
        await Push(printer with { Dirty = true, UpdatedAt = now });
      }
    }
    finally
    {
      _lock.Release();
    }
  }

  public async Task<bool> Pull()
  {
    if (!_credentials.IsPaired)
    {
      return false;
    }

    await _lock.WaitAsync();
    try
    {
      // Unsent rows go up first, so the list below already contains them. Otherwise Merge could
      // overwrite them or the sweep could delete them.
      foreach (var printer in _repository.Dirty())
      {
        await Push(printer);
      }
      // Deletes that did not reach the server go again, and their rows are not merged back.
      foreach (var serverId in _repository.PendingDeletes())
      {
        try
        {
          await _api.RemovePrinter(serverId);
          _repository.SetPendingDelete(serverId, false);
        }
        catch (Exception error)
        {
          Log.Warn(Tag, "Delete did not reach the server", error);
        }
      }

      IReadOnlyList<ServerPrinter> rows;
      try
      {
        rows = await _api.ListPrinters();
      }
      catch (Exception error)
      {
        Log.Warn(Tag, "Printer pull failed", error);
        return false;
      }

      var deleted = _repository.PendingDeletes();
      foreach (var row in rows.Where(r => !deleted.Contains(r.Id)))
      {
        Merge(row);
      }

      // Rows skipped by Merge still count as alive here, so their local copies are kept.
      var alive = rows.Select(r => r.Id).ToHashSet();
      foreach (var printer in _repository.All())
      {
        if (printer.Dirty || printer.ServerId is not { } serverId)
        {
          continue;
        }
        if (!alive.Contains(serverId))
        {
          _repository.Delete(printer.Id);
        }
      }

      return true;
    }
    finally
    {
      _lock.Release();
    }
  }

  /// <summary>A local row with unsent changes is kept unless the server's copy is as new or newer.</summary>
  private void Merge(ServerPrinter row)
  {
    if (EnumText.Parse<ConnectionType>(row.Transport) is not { } transport)
    {
      return;
    }
    if (string.IsNullOrWhiteSpace(row.Address))
    {
      return;
    }

    var local = _repository.GetByServerId(row.Id);
    // Id 0 for a row not yet known locally makes the repository insert it.
    var incoming = new Printer
    {
      Id = local?.Id ?? 0,
      ServerId = row.Id,
      Name = row.Name,
      Role = EnumText.Parse<PrinterRole>(row.Type) ?? default,
      Template = EnumText.Parse<ReceiptTemplate>(row.ReceiptTemplate) ?? default,
      Transport = transport,
      Address = row.Address,
      Model = row.Model ?? "",
      DeviceName = row.DeviceName,
      UsbVendorId = row.UsbVendorId,
      UsbProductId = row.UsbProductId,
      PaperWidthMm = row.PaperWidth,
      CodePage = row.CodePage,
      Copies = row.Copies,
      CashDrawer = row.CashDrawer,
      AutoCut = row.AutoCut,
      Enabled = row.IsEnabled,
      IsDefault = row.IsDefault,
      UpdatedAt = ParseTimestamp(row.UpdatedAt),
      Dirty = false,
    };

    // On equal timestamps the server's copy wins.
    if (local is null || !local.Dirty || incoming.UpdatedAt >= local.UpdatedAt)
    {
      _repository.Save(incoming);
    }
  }

  private async Task<bool> Push(Printer printer)
  {
    try
    {
      var row = await _api.UpsertPrinter(printer);
      _repository.Save(printer with
      {
        ServerId = row.Id,
        UpdatedAt = ParseTimestamp(row.UpdatedAt),
        Dirty = false,
      });
      return true;
    }
    catch (Exception error)
    {
      Log.Warn(Tag, "Printer push failed, will retry", error);
      // A failed push leaves the row dirty so Pull retries it.
      _repository.Save(printer with { Dirty = true });
      return false;
    }
  }

  private static long Now()
  {
    return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  }

  internal static long ParseTimestamp(string? value)
  {
    // A timestamp without an offset is read as UTC. An unparsable one becomes the current time, so
    // that row counts as newest.
    return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var moment)
      ? moment.ToUnixTimeMilliseconds()
      : Now();
  }
}
