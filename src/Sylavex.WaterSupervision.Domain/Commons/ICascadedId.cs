namespace Sylavex.WaterSupervision.commons;

/// <summary>A row that belongs to an organisation of the user-org centre by its cascade id (".0.3.1.").</summary>
public interface ICascadedId
{
    string CascadeId { get; set; }
}
