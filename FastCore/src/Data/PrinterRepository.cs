using Fast.Core.Util;

namespace Fast.Core.Data;

/// <summary>
/// Every call happens under one lock so the panel and the screens never see a
/// read-modify-write torn in half.
/// </summary>
public sealed class PrinterRepository
{
  private readonly JsonFile<Model> _file;
  private readonly Model _model;
  private readonly object _gate = new();

  public PrinterRepository(string dataDirectory)
  {
    _file = new JsonFile<Model>(Path.Combine(dataDirectory, "printers.json"));
    // The model is read once. After that the in-memory list is authoritative and the whole file is
    // rewritten on every change.
    _model = _file.Load();
  }

  /// <summary>Something was saved or deleted.</summary>
  public event Action? Changed;

  public IReadOnlyList<Printer> All()
  {
    lock (_gate)
    {
      // Default first, then by name ignoring case. This is a copy, so callers can save while
      // iterating.
      return _model.Printers
        .OrderByDescending(p => p.IsDefault)
        .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();
    }
  }

  public Printer? GetById(long id)
  {
    lock (_gate)
    {
      return _model.Printers.FirstOrDefault(p => p.Id == id);
    }
  }

  public Printer? GetByServerId(long serverId)
  {
    lock (_gate)
    {
      return _model.Printers.FirstOrDefault(p => p.ServerId == serverId);
    }
  }

  public IReadOnlyList<Printer> Dirty()
  {
    lock (_gate)
    {
      return _model.Printers.Where(p => p.Dirty).ToList();
    }
  }

  /// <summary>The first printer is always the default, so a company never ends up with none.</summary>
  public long Save(Printer printer)
  {
    long id;
    lock (_gate)
    {
      var first = _model.Printers.Count == 0;
      var row = printer with { IsDefault = printer.IsDefault || first };

      // An Id of 0 or one not present inserts a new row with the next id, and the caller's id is
      // dropped.
      var existing = row.Id > 0 ? _model.Printers.FindIndex(p => p.Id == row.Id) : -1;
      if (existing >= 0)
      {
        _model.Printers[existing] = row;
      }
      else
      {
        row = row with { Id = _model.NextId++ };
        _model.Printers.Add(row);
      }

      id = row.Id;
      if (row.IsDefault)
      {
        // Clears every other row's flag, so at most one default remains.
        MarkDefault(id);
      }

      _file.Save(_model);
    }
    // Raised after the lock is released and the file written.
    Changed?.Invoke();
    return id;
  }

  public void Delete(long id)
  {
    lock (_gate)
    {
      // An unknown id removes nothing but still rewrites the file and raises Changed.
      _model.Printers.RemoveAll(p => p.Id == id);
      _file.Save(_model);
    }
    Changed?.Invoke();
  }

  /// <summary>Server ids of printers deleted here whose delete has not reached the server yet.</summary>
  public IReadOnlyList<long> PendingDeletes()
  {
    lock (_gate)
    {
      return _model.PendingDeletes.ToList();
    }
  }

  public void SetPendingDelete(long serverId, bool pending)
  {
    lock (_gate)
    {
      _model.PendingDeletes.Remove(serverId);
      if (pending)
      {
        _model.PendingDeletes.Add(serverId);
      }
      _file.Save(_model);
    }
  }

  public void SetDefault(long id)
  {
    lock (_gate)
    {
      MarkDefault(id);
      _file.Save(_model);
    }
    Changed?.Invoke();
  }

  /// <summary>
  /// Every row is newer than whatever the new company has, so it all gets pushed up on
  /// the next sync and the first device keeps its printers.
  /// </summary>
  public void DetachFromServer()
  {
    lock (_gate)
    {
      for (var i = 0; i < _model.Printers.Count; i++)
      {
        _model.Printers[i] = _model.Printers[i] with { ServerId = null, Dirty = true };
      }
      // The ids belong to the company being left.
      _model.PendingDeletes.Clear();
      _file.Save(_model);
    }
    Changed?.Invoke();
  }

  private void MarkDefault(long id)
  {
    for (var i = 0; i < _model.Printers.Count; i++)
    {
      _model.Printers[i] = _model.Printers[i] with { IsDefault = _model.Printers[i].Id == id };
    }
  }

  public sealed class Model
  {
    public long NextId { get; set; } = 1;

    public List<Printer> Printers { get; set; } = new();

    public List<long> PendingDeletes { get; set; } = new();
  }
}
