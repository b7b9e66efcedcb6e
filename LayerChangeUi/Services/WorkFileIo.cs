/*
 * Writes a work file as indented JSON in UTF-8 and reads it back. On load it rejects an empty
 * result and any format version outside 1 through CurrentFormatVersion.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LayerChangeUi.Services;

public static class WorkFileIo
{
    public const int CurrentFormatVersion = 3;

    static readonly JsonSerializerOptions JsonWrite = new JsonSerializerOptions
    {
        WriteIndented = true,                 // 作業ファイルは差分やVCSで読める形に
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // CADパス "O:\BIM360\…" の ':' '\' をそのまま書く
    };

    public static void Save(string path, WorkFileDto dto)
    {
        var json = JsonSerializer.Serialize(dto, JsonWrite);
        // new UTF8Encoding(false) writes the file without a byte order mark.
        File.WriteAllText(path, json, new UTF8Encoding(false));
    }

    public static WorkFileDto Load(string path)
    {
        var json = File.ReadAllText(path);
        var dto = JsonSerializer.Deserialize<WorkFileDto>(json)
                  ?? throw new InvalidDataException("作業ファイルの中身が空です");
        // Only versions from 1 up to CurrentFormatVersion load: for example, 3 passes, while 0 or
        // 4 throws InvalidDataException.
        if (dto.FormatVersion < 1) throw new InvalidDataException(
            "作業ファイルではありません（formatVersion がありません）");
        if (dto.FormatVersion > CurrentFormatVersion) throw new InvalidDataException(
            $"このファイルは新しいバージョンのアプリで保存されています（formatVersion={dto.FormatVersion}）");
        return dto;
    }
}
