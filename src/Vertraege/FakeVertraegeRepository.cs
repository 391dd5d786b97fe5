/*
 * Holds contracts in memory for recognition tests instead of reading them from storage. The
 * constructor takes a given set or falls back to AlleLaden, which replaces _Vorhandene with 17
 * fixed contracts (AnlageStamm 1 to 17); five of these are VpVertrag with an extra Fahrer person.
 * Several contracts share a company Id but get a separate LGesellschaft object each. For Ids 1 and
 * 2 the Bafin and agency numbers differ only by separators, so Gesellschaft.ErkenneI scores 0 on
 * them and the name decides. Ids 4, 8, 10 and 11 repeat identically, so Bafin matches. One insured
 * person appears four times, once with postcode "22*".
 */
namespace Erkennung.Vertraege;

using Erkennung.Gesellschaften;
using Erkennung.Personen;

/// <summary>Fake für Vertragsdaten.</summary>
public class FakeVertraegeRepository : VertraegeRepository
{
    /// <summary></summary>
    /// <param name="init"></param>
    public FakeVertraegeRepository(Vertrag[]? init = default)
    {
        // A given array, even an empty one, is copied into a new collection, so the repository
        // starts with exactly those contracts and later changes to the caller's array do not reach
        // it. Only when no array is passed does AlleLaden fill the store with the fixed sample
        // contracts.
        if (init is not null) this._Vorhandene = [.. init];
        else this.AlleLaden();
    }

    /// <summary></summary>
    public override void AlleLaden() => _Vorhandene =
    [
        new(
            VersicherungsscheinNr: "1234567890",
            Gesellschaft: new LGesellschaft(Id: 1, Name: "Allianz Versicherung AG", Kurzname: "6949", Suchname: "Allianz", Bafin: "9823749",
                Agenturnummern: ["1103806", "30/230/0123", "Luftfahrt 9/303/210", "30/490/2149"]),
            Mandant: 1,
            Sparte: "RLV",
            Beschreibung: "Vorsorge",
            Versicherungsnehmer: new("Jonas", "Hartmann", new DateTime(1977, 05, 28), "22087"),
            Versicherungsbeginn: new DateTime(2014, 12, 19),
            AnlageStamm: 1),

        new(
            VersicherungsscheinNr: "111.505-2221284",
            Gesellschaft: new LGesellschaft(Id: 2, Name: "Stuttgarter Versicherungen", Kurzname: "1104", Suchname: "Stutti", Bafin: "1234567890",
                Agenturnummern: ["72.00106189", "72.00107266", "72.00086401", "72.00086445"]),
            Mandant: 1,
            Sparte: "KLV",
            Beschreibung: "Vorsorge",
            Versicherungsnehmer: new("Jonas", "Hartmann", new DateTime(1977, 05, 28), "22087"),
            Versicherungsbeginn: new DateTime(2013, 04, 30),
            AnlageStamm: 2),

        new(
            VersicherungsscheinNr: "1234567890",
            Gesellschaft: new LGesellschaft(Id: 1, Name: "Allianz Versicherung AG", Kurzname: "AZ", Suchname: "Allianz", Bafin: "1138",
                Agenturnummern: ["346544", "88-230-0123", "Aeronautik 9/303/210", "30.490.2149"]),
            Mandant: 1,
            Sparte: "RLV",
            Beschreibung: "Vorsorge",
            Versicherungsnehmer: new("Jonas", "Hartmann", new DateTime(1977, 05, 28), "22087"),
            Versicherungsbeginn: new DateTime(2019, 04, 01),
            AnlageStamm: 3),

        new(
            VersicherungsscheinNr: "995987-662",
            Gesellschaft: new LGesellschaft(Id: 2, Name: "Stuttgarter Versicherungen", Kurzname: "Stutti", Suchname: "Stuttgarter", Bafin: "1159",
                Agenturnummern: ["72-00106189", "72-00107266", "72-00086401", "00086445"]),
            Mandant: 1,
            Sparte: "RLV",
            Beschreibung: "Vorsorge",
            Versicherungsnehmer: new("Jonas", "Hartmann", new DateTime(1977, 05, 28), "22*"),
            Versicherungsbeginn: new DateTime(2021, 11, 01),
            AnlageStamm: 4),

        new(
            VersicherungsscheinNr: "999888777",
            Gesellschaft: new LGesellschaft(Id: 3, Name: "HanseMerkur", Kurzname: "2101", Suchname: "HM", Bafin: "9990001234",
                Agenturnummern: ["45.00120000"]),
            Mandant: 2,
            Sparte: "PKV",
            Beschreibung: "Gesundheit",
            Versicherungsnehmer: new("Anna", "Krause", new DateTime(1985, 11, 04), "22305"),
            Versicherungsbeginn: new DateTime(2021, 08, 01),
            AnlageStamm: 5),

        new(
            VersicherungsscheinNr: "POL-AB-445566",
            Gesellschaft: new LGesellschaft(Id: 4, Name: "Signal Iduna", Kurzname: "2150", Suchname: "SI", Bafin: "0001122334",
                Agenturnummern: ["98.00077654"]),
            Mandant: 3,
            Sparte: "BU",
            Beschreibung: "Vorsorge",
            Versicherungsnehmer: new("Lars", "Müller", new DateTime(1990, 08, 12), "21073"),
            Versicherungsbeginn: new DateTime(2020, 06, 15),
            AnlageStamm: 6),

        new VpVertrag(
            VersicherungsscheinNr: "VP-123-321",
            Gesellschaft: new LGesellschaft(Id: 5, Name: "R+V Versicherung", Kurzname: "2222", Suchname: "R+V", Bafin: "888855555",
                Agenturnummern: ["30.00334455"]),
            Mandant: 1,
            Sparte: "KFZ",
            Beschreibung: "Mobilität",
            Versicherungsnehmer: new("Petra", "Schmidt", new DateTime(1979, 03, 09), "20095"),
            Versicherungsbeginn: new DateTime(2022, 10, 01),
            AnlageStamm: 7,
            Fahrer: new("Tom", "Schmidt", new DateTime(2002, 07, 22), "20095")),

        new(
            VersicherungsscheinNr: "AXA-4433221",
            Gesellschaft: new LGesellschaft(Id: 6, Name: "AXA Versicherung", Kurzname: "3333", Suchname: "AXA", Bafin: "7766554433",
                Agenturnummern: ["40.00112233"]),
            Mandant: 1,
            Sparte: "Hausrat",
            Beschreibung: "Sach",
            Versicherungsnehmer: new("Miriam", "Schulz", new DateTime(1988, 04, 17), "22111"),
            Versicherungsbeginn: new DateTime(2019, 03, 10),
            AnlageStamm: 8),

        new(
            VersicherungsscheinNr: "DEVK-1234-789",
            Gesellschaft: new LGesellschaft(Id: 7, Name: "DEVK Versicherungen", Kurzname: "4444", Suchname: "DEVK", Bafin: "5544332211",
                Agenturnummern: ["50.00445566"]),
            Mandant: 2,
            Sparte: "Unfall",
            Beschreibung: "Unfall",
            Versicherungsnehmer: new("Stefan", "Becker", new DateTime(1972, 09, 30), "22761"),
            Versicherungsbeginn: new DateTime(2016, 07, 25),
            AnlageStamm: 9),

        new(
            VersicherungsscheinNr: "Gothaer-2011-X",
            Gesellschaft: new LGesellschaft(Id: 8, Name: "Gothaer", Kurzname: "5555", Suchname: "Gothaer", Bafin: "9988776655",
                Agenturnummern: ["60.00223344"]),
            Mandant: 1,
            Sparte: "Rechtsschutz",
            Beschreibung: "Recht",
            Versicherungsnehmer: new("Julia", "Hahn", new DateTime(1995, 12, 02), "20097"),
            Versicherungsbeginn: new DateTime(2021, 02, 14),
            AnlageStamm: 10),

        new(
            VersicherungsscheinNr: "HUK-COBURG-0815",
            Gesellschaft: new LGesellschaft(Id: 9, Name: "HUK-COBURG", Kurzname: "6666", Suchname: "HUK", Bafin: "4433221100",
                Agenturnummern: ["70.00889900"]),
            Mandant: 1,
            Sparte: "KFZ",
            Beschreibung: "Mobilität",
            Versicherungsnehmer: new("Dennis", "Koch", new DateTime(1983, 06, 21), "22769"),
            Versicherungsbeginn: new DateTime(2018, 11, 05),
            AnlageStamm: 11),

        new(
            VersicherungsscheinNr: "Hallesche-5522",
            Gesellschaft: new LGesellschaft(Id: 10, Name: "Hallesche Krankenversicherung", Kurzname: "7777", Suchname: "Hallesche", Bafin: "1122334455",
                Agenturnummern: ["80.00110022"]),
            Mandant: 1,
            Sparte: "PKV",
            Beschreibung: "Gesundheit",
            Versicherungsnehmer: new("Sabine", "Richter", new DateTime(1970, 10, 08), "22299"),
            Versicherungsbeginn: new DateTime(2014, 04, 04),
            AnlageStamm: 12),

        new(
            VersicherungsscheinNr: "ERGO-334455",
            Gesellschaft: new LGesellschaft(Id: 11, Name: "ERGO", Kurzname: "8888", Suchname: "ERGO", Bafin: "6655443322",
                Agenturnummern: ["90.00667788"]),
            Mandant: 1,
            Sparte: "Rente",
            Beschreibung: "Vorsorge",
            Versicherungsnehmer: new("Kai", "Fischer", new DateTime(1966, 01, 13), "20095"),
            Versicherungsbeginn: new DateTime(2009, 09, 09),
            AnlageStamm: 13),

        new VpVertrag(
            VersicherungsscheinNr: "VP-Gothaer-002",
            Gesellschaft: new LGesellschaft(
                Id: 8, Name: "Gothaer",
                Kurzname: "5555", Suchname: "Gothaer", Bafin: "9988776655",
                Agenturnummern: ["60.00223344"]),
            Mandant: 1,
            Sparte: "Rechtsschutz",
            Beschreibung: "Recht",
            Versicherungsnehmer: new("Ute", "Braun", new DateTime(1980, 05, 19), "22113"),
            Versicherungsbeginn: new DateTime(2021, 06, 18),
            AnlageStamm: 14,
            Fahrer: new("Niklas", "Braun", new DateTime(2005, 02, 03), "22113")),

        new VpVertrag(
            VersicherungsscheinNr: "VP-Signal-445",
            Gesellschaft: new LGesellschaft(Id: 4, Name: "Signal Iduna", Kurzname: "2150", Suchname: "SI", Bafin: "0001122334",
                Agenturnummern: ["98.00077654"]),
            Mandant: 2,
            Sparte: "BU",
            Beschreibung: "Vorsorge",
            Versicherungsnehmer: new("Thomas", "Wagner", new DateTime(1987, 03, 11), "22117"),
            Versicherungsbeginn: new DateTime(2023, 01, 01),
            AnlageStamm: 15,
            Fahrer: new("Nina", "Wagner", new DateTime(2010, 08, 20), "22117")),

        new VpVertrag(
            VersicherungsscheinNr: "VP-ERGO-7788",
            Gesellschaft: new LGesellschaft(Id: 11, Name: "ERGO", Kurzname: "8888", Suchname: "ERGO", Bafin: "6655443322",
                Agenturnummern: ["90.00667788"]),
            Mandant: 1,
            Sparte: "Rente",
            Beschreibung: "Vorsorge",
            Versicherungsnehmer: new("Heiko", "Lorenz", new DateTime(1969, 06, 05), "21029"),
            Versicherungsbeginn: new DateTime(2010, 05, 10),
            AnlageStamm: 16,
            Fahrer: new("Mara", "Lorenz", new DateTime(1999, 12, 25), "21029")),

        new VpVertrag(
            VersicherungsscheinNr: "VP-Hallesche-1100",
            Gesellschaft: new LGesellschaft(
                Id: 10, Name: "Hallesche Krankenversicherung",
                Kurzname: "7777", Suchname: "Hallesche", Bafin: "1122334455",
                Agenturnummern: ["80.00110022"]),
            Mandant: 1,
            Sparte: "PKV",
            Beschreibung: "Gesundheit",
            Versicherungsnehmer: new("Bernd", "Voigt", new DateTime(1975, 02, 22), "22301"),
            Versicherungsbeginn: new DateTime(2017, 08, 30),
            AnlageStamm: 17,
            Fahrer: new("Lea", "Voigt", new DateTime(2008, 11, 12), "22301")),
    ];
}
