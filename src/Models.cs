/*
 * Immutable records that hold hardware details for physical disks, memory modules and graphics
 * cards, with nullable members where a value may be absent.
 */
using System;

namespace DiagnosticFacile;

/// <summary>
/// Records compare by value, so two instances with identical fields are equal.
/// </summary>
public record DisquePhysique(
    string Nom,
    string Type,
    string Bus,
    double TailleGo,
    string Sante,
    string Etat,
    int? Temperature,
    int? TemperatureMax,
    int? Usure,
    long? HeuresAllume,
    long? ErreursLecture,
    long? ErreursEcriture,
    string Numero);

public record ModuleRam(
    string Emplacement,
    double TailleGo,
    int Vitesse,
    int VitesseConfiguree,
    string Fabricant,
    string Modele);

public record CarteGraphique(
    string Nom,
    double MemoireGo,
    string? Pilote,
    DateTime? DatePilote,
    string? Resolution);
