// Stand-in for the maker's helper library (Sylavex.ClassLibrary): uploads, imports and serial numbers.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace Sylavex.ClassLibrary;

public static class SylavexClassLibrary
{
    /// <summary>Where uploads are stored; the host may point it elsewhere.</summary>
    public static string UploadRoot { get; set; } = Path.Combine(AppContext.BaseDirectory, "uploads");

    /// <summary>
    /// Reads an uploaded tab-separated text file whose first line names properties of
    /// Sylavex.{module}.{model}s.Dtos.CreateUpdate{model}Dto, and makes one such object per following line.
    /// </summary>
    public static List<object> ImportDataFromUploadTxt(IFormFile file, string moduleName, string modelName)
    {
        var typeName = $"Sylavex.{moduleName}.{modelName}s.Dtos.CreateUpdate{modelName}Dto";
        var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                   ?? throw new InvalidOperationException("Unknown import model: " + typeName);
        using var reader = new StreamReader(file.OpenReadStream());
        var lines = reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        var result = new List<object>();
        if (lines.Count == 0) return result;
        var properties = lines[0].Split('\t').Select(h => type.GetProperty(h.Trim())).ToList();
        foreach (var line in lines.Skip(1))
        {
            var item = Activator.CreateInstance(type);
            var cells = line.Split('\t');
            for (var i = 0; i < properties.Count && i < cells.Length; i++)
            {
                if (properties[i] == null || !properties[i].CanWrite) continue;
                properties[i].SetValue(item, ConvertCell(cells[i].Trim(), properties[i].PropertyType));
            }
            result.Add(item);
        }
        return result;
    }

    private static object ConvertCell(string text, Type propertyType)
    {
        var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
        if (type == typeof(string)) return text.Length == 0 ? null : text;
        if (text.Length == 0) return propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) == null ? Activator.CreateInstance(propertyType) : null;
        if (type == typeof(Guid)) return Guid.Parse(text);
        if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(bool)) return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "是";
        if (type.IsEnum) return Enum.Parse(type, text);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    /// <summary>Stores an upload under {module}/{model} and returns the name it was stored under.</summary>
    public static string ExportFromUpload(string moduleName, string modelName, IFormFile file)
    {
        var folder = Path.Combine(UploadRoot, moduleName, modelName);
        Directory.CreateDirectory(folder);
        var fileName = $"{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}{Path.GetExtension(file.FileName)}";
        using var stream = File.Create(Path.Combine(folder, fileName));
        file.CopyTo(stream);
        return fileName;
    }

    /// <summary>
    /// The number after <paramref name="lastNumber"/> (letters, two year digits, serial): "XM25003" gives "XM25004";
    /// a number of another year starts the serial of <paramref name="year"/> again at 1.
    /// </summary>
    public static string GenNumber(string lastNumber, string prefix, int year)
    {
        var match = Regex.Match(lastNumber ?? "", @"^(\D*)(\d{2})(\d+)$");
        var letters = string.IsNullOrEmpty(prefix) ? match.Groups[1].Value : prefix;
        var yy = (year % 100).ToString("00");
        var width = match.Success ? match.Groups[3].Value.Length : 3;
        var serial = match.Success && match.Groups[2].Value == yy ? int.Parse(match.Groups[3].Value) + 1 : 1;
        return letters + yy + serial.ToString(new string('0', width));
    }
}
