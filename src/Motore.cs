/*
 * Scans a folder on a fixed local drive for cleanup candidates and deletes chosen ones. The
 * candidates are leftover files with certain extensions that are older than a week, files of at
 * least 10 MiB, or duplicate files. Motore's constructor normalizes and validates the root.
 * Scansiona walks the tree with an explicit stack and filters every folder and file through
 * Consentito. In duplicate mode it narrows same-size files by a hash of their first 4 KiB, then by
 * a full SHA-256. Risultato snapshots size and UTC write time, so hashing and Elimina refuse any
 * file that changed after the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PuliziaPC {
  /// <summary>
  /// Gruppo holds the base64 hash from the most recent Impronta pass over this file, or null when
  /// that pass refused or failed.
  /// </summary>
  internal sealed class Risultato {
    public readonly string Percorso;
    public readonly long Byte;
    public readonly DateTime Modifica;
    public string Gruppo;
    public Risultato(FileInfo file) {
      Percorso = file.FullName; Byte = file.Length; Modifica = file.LastWriteTimeUtc;
    }
    /// <summary>
    /// True only while the file exists with the same length and UTC write time captured at
    /// construction.
    /// </summary>
    public bool Uguale(FileInfo file) { return file.Exists && file.Length == Byte && file.LastWriteTimeUtc == Modifica; }
  }

  internal sealed class Motore {
    /// <summary>
    /// 10 × 1024 × 1024 = 10485760 bytes; Grandi mode keeps files at least this large.
    /// </summary>
    public const long Soglia = 10L * 1024 * 1024;
    private static readonly StringComparer Confronto = StringComparer.OrdinalIgnoreCase;
    private static readonly string[] Estensioni = { ".tmp", ".log", ".bak", ".old" };
    /// <summary>
    /// A path is rejected if any of its components matches one of these names case-insensitively;
    /// in cache mode, AppData is exempt.
    /// </summary>
    private static readonly string[] Riservate = { "Windows", "Program Files", "Program Files (x86)", "ProgramData",
      "System Volume Information", "$Recycle.Bin", "Recovery", "Boot", "AppData", "WindowsApps",
      "Windows.old", "Config.Msi", "$WinREAgent", "PerfLogs", "MSOCache", "$WINDOWS.~BT" };
    /// <summary>
    /// browser is non-null only in cache mode, and Consentito passes that fact to Valido as its
    /// cache flag.
    /// </summary>
    private readonly string radice, browser;
    /// <summary>
    /// Whitelist entries starting with "." protect extensions; all others protect every path inside
    /// them, compared as given.
    /// </summary>
    private readonly string[] protetti, estensioniProtette;
    /// <summary>
    /// Counts skipped folders and files; Scansiona never resets it, so totals accumulate on one
    /// instance.
    /// </summary>
    public int Saltati { get; private set; }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetLongPathName(string path, StringBuilder output, uint capacity);

    public Motore(string cartella, IEnumerable<string> whitelist, bool cache = false) {
      radice = Normalizza(cartella);
      if (cache) browser = Manutenzione.BrowserPerCache(radice);
      if (new DriveInfo(Path.GetPathRoot(radice)).DriveType != DriveType.Fixed ||
          !Valido(radice, true, cache)) {
        throw new IOException("Scegli una cartella su un disco locale, al di fuori delle aree di sistema.");
      }
      protetti = whitelist.Where(x => !x.StartsWith(".")).ToArray();
      estensioniProtette = whitelist.Where(x => x.StartsWith(".")).ToArray();
    }

    /// <summary>
    /// Accepts only drive-letter absolute paths. "c:/Dati/" becomes "c:\Dati\", is expanded to its
    /// long form, and loses the trailing backslash; the root "C:\" keeps its backslash because its
    /// length is 3.
    /// </summary>
    public static string Normalizza(string path) {
      path = path.Trim().Replace('/', '\\');
      if (path.Length == 2 && path[1] == ':') path += "\\";
      // Rejects relative and UNC paths, and any further colon, such as a stream suffix "C:\a:b".
      if (path.Length < 3 || path[1] != ':' || path[2] != '\\' || path.IndexOf(':', 2) >= 0) {
        throw new IOException("Serve un percorso locale assoluto.");
      }
      string completo = Path.GetFullPath(path);
      var buffer = new StringBuilder(32768);
      // Expands 8.3 short names so Riservate and whitelist comparisons see long names; a zero or
      // too-large result keeps the GetFullPath form.
      uint lunghezza = GetLongPathName(completo, buffer, (uint)buffer.Capacity);
      if (lunghezza > 0 && lunghezza < buffer.Capacity) completo = buffer.ToString();
      return completo.Length <= 3 ? completo : completo.TrimEnd('\\');
    }

    /// <summary>
    /// The appended backslash keeps "C:\Dati2" from counting as inside "C:\Dati".
    /// </summary>
    private static bool Dentro(string file, string folder) {
      return Confronto.Equals(file, folder) ||
        file.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks each component from the drive root down. Every intermediate component must be a plain
    /// directory, and the last one must match the directory flag. Any IO or access error makes the
    /// path invalid.
    /// </summary>
    private static bool Valido(string path, bool directory, bool cache) {
      try {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrEmpty(windows) && Dentro(path, windows)) return false;
        string corrente = Path.GetPathRoot(path);
        if (Confronto.Equals(path, corrente)) {
          // The drive root passes only as a directory that is not a reparse point.
          return directory && (File.GetAttributes(corrente) & FileAttributes.ReparsePoint) == 0;
        }
        string[] parti = path.Substring(corrente.Length).Split('\\');
        for (int i = 0; i < parti.Length; i++) {
          if (Riservate.Contains(parti[i], Confronto) &&
              (!cache || !Confronto.Equals(parti[i], "AppData"))) return false;
          corrente = Path.Combine(corrente, parti[i]);
          var attributi = File.GetAttributes(corrente);
          if ((attributi & (FileAttributes.System | FileAttributes.ReparsePoint |
              FileAttributes.Offline)) != 0) return false;
          bool atteso = i == parti.Length - 1 ? directory : true;
          if (((attributi & FileAttributes.Directory) != 0) != atteso) return false;
        }
        return true;
      } catch (IOException) {
        return false;
      } catch (UnauthorizedAccessException) {
        return false;
      }
    }

    /// <summary>
    /// Called again at every later stage because the disk can change between the scan, hashing and
    /// deletion.
    /// </summary>
    private bool Consentito(string path, bool directory) {
      return Dentro(path, radice) && !protetti.Any(x => Dentro(path, x)) &&
        !(!directory && estensioniProtette.Contains(Path.GetExtension(path), Confronto)) &&
        Valido(path, directory, browser != null);
    }

    /// <summary>
    /// Progress null means indeterminate. Percentages run 0–100 in verification, or 0–40 then 40–65
    /// and 65–100 for Duplicati.
    /// </summary>
    public List<Risultato> Scansiona(Analisi tipo, CancellationToken token, Action<string, int?> progresso) {
      var candidati = new List<Risultato>();
      var elencoFile = new List<string>();
      var pila = new Stack<string>();
      pila.Push(radice);
      int visitati = 0;
      progresso("Ricerca delle cartelle", null);
      while (pila.Count > 0) {
        token.ThrowIfCancellationRequested();
        string dir = pila.Pop();
        // Folders are checked when popped, so the root is checked too, and rejected folders are
        // never descended into.
        if (!Consentito(dir, true)) {
          Saltati++;
          continue;
        }
        try {
          foreach (string item in Directory.EnumerateFileSystemEntries(dir)) {
            token.ThrowIfCancellationRequested();
            if (++visitati % 100 == 0) {
              progresso("Ricerca dei file · " + visitati + " elementi", null);
            }
            try {
              FileAttributes attributi = File.GetAttributes(item);
              if ((attributi & FileAttributes.Directory) != 0) pila.Push(item);
              else if (tipo != Analisi.Residui || Estensioni.Contains(Path.GetExtension(item), Confronto)) elencoFile.Add(item);
            } catch (IOException) {
              Saltati++;
            } catch (UnauthorizedAccessException) {
              Saltati++;
            }
          }
        } catch (IOException) {
          Saltati++;
        } catch (UnauthorizedAccessException) {
          Saltati++;
        }
      }
      int peso = tipo == Analisi.Duplicati ? 40 : 100;
      // With no files, the full weight is reported at once because the loop never reports.
      progresso("Verifica dei file", elencoFile.Count == 0 ? peso : 0);
      int fatti = 0, visualizzato = 0;
      // Residui keeps only files last written more than seven days ago.
      DateTime limite = DateTime.UtcNow.AddDays(-7);
      foreach (string path in elencoFile) {
        token.ThrowIfCancellationRequested();
        try {
          if (!Consentito(path, false)) { Saltati++; continue; }
          var info = new FileInfo(path);
          if (tipo == Analisi.Residui && info.LastWriteTimeUtc > limite) continue;
          if (tipo == Analisi.Grandi && info.Length < Soglia) continue;
          if (tipo == Analisi.Duplicati && info.Length == 0) continue;
          candidati.Add(new Risultato(info));
        } catch (IOException) {
          Saltati++;
        } catch (UnauthorizedAccessException) {
          Saltati++;
        } finally {
          // Runs even for skipped files. With 250 files and peso 40, the 7th file gives 7*40/250 =
          // 1, so 1 is reported once.
          int corrente = (int)((long)++fatti * peso / elencoFile.Count);
          if (corrente != visualizzato) { visualizzato = corrente; progresso("Verifica dei file", corrente); }
        }
      }
      if (tipo != Analisi.Duplicati) return candidati.OrderByDescending(x => x.Byte).ToList();

      // Only sizes shared by two or more files can hold duplicates.
      var sospetti = candidati.GroupBy(x => x.Byte).Where(x => x.Count() > 1).ToList();
      Action confronto = Fase(progresso, "Confronto dei primi 4 KiB", 40, 65, sospetti.Sum(g => g.Count()));
      var parziali = sospetti
        .SelectMany(x => Raggruppa(x, true, token, confronto))
        .ToList();
      Action avanzamento = Fase(progresso, "Verifica SHA-256", 65, 100, parziali.Sum(g => g.Count()));
      // Groups are ordered by size, largest first, then by path within each group.
      return parziali
        .SelectMany(x => Raggruppa(x, false, token, avanzamento))
        .OrderByDescending(x => x.First().Byte)
        .SelectMany(x => x.OrderBy(y => y.Percorso, Confronto))
        .ToList();
    }

    /// <summary>
    /// The closure maps completed items onto the range inizio–fine and reports only when the
    /// integer value changes. With 10 files over 40–65, the 3rd call gives 40 + 3*25/10 = 47. When
    /// totale is 0, fine is reported immediately and the closure is never invoked.
    /// </summary>
    private static Action Fase(Action<string, int?> progresso, string fase, int inizio, int fine, int totale) {
      int attuale = 0, precedente = inizio;
      progresso(fase, totale == 0 ? fine : inizio);
      return delegate {
        int corrente = inizio + (int)((long)++attuale * (fine - inizio) / totale);
        if (corrente != precedente) {
          precedente = corrente;
          progresso(fase, corrente);
        }
      };
    }

    /// <summary>
    /// Hashes every file eagerly, storing the result in Gruppo, before returning groups of two or
    /// more; the second pass overwrites the partial hashes.
    /// </summary>
    private IEnumerable<IGrouping<string, Risultato>> Raggruppa(IEnumerable<Risultato> files, bool parziale,
        CancellationToken token, Action completato) {
      foreach (Risultato file in files) {
        token.ThrowIfCancellationRequested();
        file.Gruppo = Impronta(file, parziale, token);
        completato();
      }
      return files.Where(x => x.Gruppo != null).GroupBy(x => x.Gruppo).Where(x => x.Count() > 1);
    }

    /// <summary>
    /// Returns null if the file is disallowed or differs from its snapshot before or after reading.
    /// </summary>
    private string Impronta(Risultato elemento, bool parziale, CancellationToken token) {
      try {
        if (!Consentito(elemento.Percorso, false) || !elemento.Uguale(new FileInfo(elemento.Percorso))) return null;
        using (var file = File.Open(elemento.Percorso, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var sha = SHA256.Create()) {
          byte[] buffer = new byte[parziale ? 4096 : 65536];
          int restanti = buffer.Length, letti;
          do {
            token.ThrowIfCancellationRequested();
            // Partial reads ask only for the bytes still missing, so at most 4096 bytes are
            // hashed.
            letti = file.Read(buffer, 0, parziale ? restanti : buffer.Length);
            sha.TransformBlock(buffer, 0, letti, buffer, 0);
            if (parziale) restanti -= letti;
          } while (letti > 0 && (!parziale || restanti > 0));
          // Finalizing with zero bytes makes sha.Hash available.
          sha.TransformFinalBlock(buffer, 0, 0);
          return elemento.Uguale(new FileInfo(elemento.Percorso)) ? Convert.ToBase64String(sha.Hash) : null;
        }
      } catch (IOException) {
        return null;
      } catch (UnauthorizedAccessException) {
        return null;
      }
    }

    /// <summary>
    /// Returns true only when the file is confirmed gone; any refusal or error returns false.
    /// </summary>
    public bool Elimina(Risultato elemento, IEnumerable<Risultato> copieDaConservare) {
      try {
        if (browser != null && Manutenzione.BrowserAperto(browser)) return false;
        if (!Consentito(elemento.Percorso, false) || !elemento.Uguale(new FileInfo(elemento.Percorso))) return false;
        // For duplicates, the file must still hash to Gruppo, and at least one copy to keep must
        // still hash to the same value.
        if (elemento.Gruppo != null && (Impronta(elemento, false, CancellationToken.None) != elemento.Gruppo ||
            !copieDaConservare.Any(x => x.Gruppo == elemento.Gruppo &&
              Impronta(x, false, CancellationToken.None) == x.Gruppo))) return false;
        // Repeated because full hashing can take long and the file may change meanwhile.
        if (!Consentito(elemento.Percorso, false) || !elemento.Uguale(new FileInfo(elemento.Percorso))) return false;
        File.Delete(elemento.Percorso);
        return !File.Exists(elemento.Percorso);
      } catch (IOException) {
        return false;
      } catch (UnauthorizedAccessException) {
        return false;
      }
    }
  }
}
