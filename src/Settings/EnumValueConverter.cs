using System.Text.Json;
using System.Text.Json.Serialization;

namespace PerfectAudioshots.Settings;

/// <summary>
/// Пишет имя значения, читает имя в любом регистре или число. Неизвестное имя или число даёт
/// значение по умолчанию, чтобы одна ошибка ручной правки не сбрасывала весь файл.
/// </summary>
public sealed class EnumValueConverter<T> : JsonConverter<T> where T : struct, Enum
{
    private static readonly bool _flags = typeof(T).IsDefined(typeof(FlagsAttribute), false);
    private static readonly long _allBits = Enum.GetValues<T>().Aggregate(0L, (bits, value) => bits | Convert.ToInt64(value));

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        T value;
        if (reader.TokenType == JsonTokenType.String)
        {
            if (!Enum.TryParse(reader.GetString(), ignoreCase: true, out value))
                return default;
        }
        else if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var number))
            value = (T)Enum.ToObject(typeof(T), number);
        else
        {
            reader.Skip();
            return default;
        }
        // Flags such as Control | Shift are valid when every bit belongs to a named value.
        return _flags ? (Convert.ToInt64(value) & ~_allBits) == 0 ? value : default
            : Enum.IsDefined(value) ? value : default;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
