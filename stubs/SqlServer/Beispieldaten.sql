-- Beispieldaten für den Ersatz (nach src/Db/Schema.sql), angelehnt an die Fake-Repositories.
INSERT INTO Gesellschaften (ID, Name, Kurzbezeichnung, Suchname, BaFinNummer) VALUES
    (1, 'Allianz Versicherung AG', 'AZ', 'Allianz', '9823749'),
    (2, 'Stuttgarter Versicherungen', 'Stutti', 'Stuttgarter', '1159'),
    (5, 'R+V Versicherung', '2222', 'R+V', '888855555');
INSERT INTO Agenturen (Gesellschaft, Agenturnummer) VALUES
    (1, '1103806'), (1, '30/230/0123'), (2, '72.00106189'), (2, '  '), (5, '30.00334455');
INSERT INTO Mandanten (ID, Name, Art) VALUES
    (1, 'Zentrale', 'Vertrieb'), (2, 'Filiale', 'Intern'), (3, 'Partner', 'Extern');
INSERT INTO Sparten (Nummer, Gruppe) VALUES ('RLV', 'Vorsorge'), ('KLV', 'Vorsorge'), ('KFZ', 'Mobilitaet');
INSERT INTO Produkte (ID, Sparte) VALUES (1, 'RLV'), (2, 'KLV'), (3, 'KFZ');
INSERT INTO Person (ID, Vorname, Name, Geburtsdatum) VALUES
    (1, 'Jonas', 'Hartmann', '1977-05-28T00:00:00'),
    (2, 'Petra', 'Schmidt', '1979-03-09T00:00:00'),
    (3, 'Tom', 'Schmidt', '2002-07-22T00:00:00');
INSERT INTO Kunden (ID, Postleitzahl) VALUES (1, '22087'), (2, '20095'), (3, '20095');
INSERT INTO KundenPersonen (KundenID, PersonID) VALUES (1, 1), (2, 2), (3, 3);
INSERT INTO Vertraege (ID, Antragsnummer, Policenummer, Gesellschaften, Mandanten, Produkte, Person, Beginndatum, Updatedatum) VALUES
    (1, 'A1', '1234567890', 1, 1, 1, 1, '2014-12-19T00:00:00', GETDATE()),
    (2, 'A2', '111.505-2221284', 2, 1, 2, 1, '2013-04-30T00:00:00', GETDATE()),
    (3, 'A3', '1234567899', 1, 2, 1, 1, '2019-04-01T00:00:00', GETDATE()),
    (4, 'A4', 'VP-123-321', 5, 3, 3, 2, '2022-10-01T00:00:00', GETDATE());
INSERT INTO VertraegeVP (VID, VPID) VALUES (4, 3);
