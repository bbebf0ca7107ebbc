namespace SydeVel.App.ViewModels;

/// <summary>One entry of the film-look list; a null Id is "None".</summary>
public sealed record FilmChoice(string? Id, string Name, string Category);
