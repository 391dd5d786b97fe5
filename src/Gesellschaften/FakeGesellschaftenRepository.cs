/*
 * Fills the inherited company list with a fixed set of entries instead of querying a database. The
 * base Vorhandene getter calls AlleLaden only while the list is empty, so this runs on first
 * access. Any later direct call replaces the list with the same data.
 */
namespace Erkennung.Gesellschaften
{
    public class FakeGesellschaftenRepository : GesellschaftenRepository
    {

        public override Task AlleLaden()
        {
            // Each entry takes a numeric id first and an agency-number array last. Null is passed
            // where a company has no agency numbers, and one array repeats a number, which is kept
            // as given.
            _Vorhandene =
            [
                new LGesellschaft(decimal.One,"Allianz Versicherungs-AG","AZ","Allianz","101",["1103806","30/490/0627","30/230/0123","Luftfahrt 9/303/210","30/490/2149","30/230/0123","3/230/0670"]),
                new LGesellschaft(2,"AXA Konzern AG","AXA","AXA","102",["B001"]),
                new LGesellschaft(3,"HUK-COBURG","HUK","HUK-COBURG","103",["C001","C002","C003"]),
                new LGesellschaft(4,"R+V Versicherung AG","R+V","R+V","104",null),
                new LGesellschaft(5,"ERGO Versicherung AG","ERGO","ERGO","105",["D001"]),
                new LGesellschaft(6,"Debeka Versicherung","Debeka","Debeka","106",["E001","E002"]),
                new LGesellschaft(7,"Signal Iduna","Signal","Signal Iduna","107",null),
                new LGesellschaft(8,"DEVK Versicherungen","DEVK","DEVK","108",["F001"]),
                new LGesellschaft(9,"Gothaer Allgemeine Versicherung AG","Gothaer","Gothaer","109",["G001","G002"]),
                new LGesellschaft(10,"LVM Versicherung","LVM","LVM","110",null),
                new LGesellschaft(11,"Württembergische Versicherung AG","Württembergische","Württembergische","111",["H001"]),
                new LGesellschaft(12,"Versicherungskammer Bayern","VKB","Versicherungskammer Bayern","112",["I001","I002","I003"]),
                new LGesellschaft(13,"HDI Versicherung AG","HDI","HDI","113",null),
                new LGesellschaft(14,"Continentale Versicherung","Continentale","Continentale","114",["J001"]),
                new LGesellschaft(15,"Alte Leipziger Versicherung AG","Alte Leipziger","Alte Leipziger","115",null),
                new LGesellschaft(459,"Stuttgarter Versicherungen","STU","Stuttgarter Versicherung","1104",["72.00106189","72.00005114","72.00032058","72.00017033","72.00083842","301/99070"])
            ];

            // The work is synchronous, so a completed task is returned and the base getter's
            // blocking wait ends at once.
            return Task.CompletedTask;

        }
    }
}
