namespace Sylavex.WaterSupervision.RealNameAttendances.Dtos;

/// <summary>The new real-name platform's session token, cached under the key "IsjCookieDto".</summary>
public class IsjCookieDto
{
    public string Token { get; set; }
}
