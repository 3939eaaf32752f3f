/*
 * Holds a fixed catalogue of Mermaid diagram examples and turns a chosen one into a fenced
 * Markdown code block. Each entry carries an id, a display name and two example texts, a short one
 * and a fuller one. Fenced looks an entry up by id through Find, picks one of its two texts and
 * hands it to Fence. Fence normalises the line breaks to CRLF and wraps the code in a mermaid
 * fence. The catalogue is read-only and built once, so callers share it without any setup or call
 * order.
 */
namespace Pelmeto.MarkDownTools.Core.Snippets;

/// <summary>
/// Structured Mermaid diagram examples: code plus minimal skeleton.
/// </summary>
public static class MermaidDiagrams
{
	/// <summary>
	/// Searches the list in order and compares ids with ordinal, case-sensitive equality, so
	/// "Flowchart" does not match "flowchart". The first match wins. An unknown id throws
	/// ArgumentException, with the id itself as the message, rather than returning null.
	/// </summary>
	public static MermaidDiagram Find(string id) => All.FirstOrDefault(d => d.Id == id)
		?? throw new ArgumentException(id, nameof(id));

	/// <summary>
	/// Any failure from Find passes straight through to the caller, so an unknown id never yields
	/// an empty fence.
	/// </summary>
	public static string Fenced(string id, bool sample)
	{
		var diagram = Find(id);
		// A true sample picks the diagram's Sample text and false picks its Skeleton; either goes
		// through the same Fence step.
		return Fence(sample ? diagram.Sample : diagram.Skeleton);
	}

	public static string Fence(string code)
	{
		// CRLF is first folded to LF so the later LF-to-CRLF step cannot turn an existing CRLF
		// into CR CR LF. Trimming '\n' drops blank lines at both ends, so the fence never opens or
		// closes on an empty line; spaces and lone CR characters are left as they are. Example:
		// "\r\nA\nB\n" becomes "\nA\nB\n", then "A\nB", then "A\r\nB".
		var normalized = code.Replace("\r\n", "\n", StringComparison.Ordinal).Trim('\n')
			.Replace("\n", "\r\n", StringComparison.Ordinal);
		// The result ends at the closing backticks with no trailing break; for "A\r\nB" it is
		// "```mermaid\r\nA\r\nB\r\n```". Empty code still gives a valid, empty fence with one
		// blank line inside.
		return "```mermaid\r\n" + normalized + "\r\n```";
	}

	/// <summary>
	/// An absolute Uri for the online Mermaid editor, offered to callers next to the catalogue.
	/// </summary>
	public static readonly Uri LiveEditor = new("https://mermaid.live");

	/// <summary>
	/// Built once when the type is first used and kept in menu order. Every example is written with
	/// bare "\n" breaks, which Fence turns into CRLF. The ids listed here are all distinct, so
	/// Find's first-match rule always picks exactly one entry. The sankey lines are unindented and
	/// comma-separated, while the other examples indent their body lines.
	/// </summary>
	public static IReadOnlyList<MermaidDiagram> All { get; } =
	[
		new("flowchart", "Flowchart", "flowchart TD\n    A --> B",
			"flowchart TD\n    start([Start]) --> input[/Daten einlesen/]\n    input --> check{Gültig?}\n    check -- ja --> work[Verarbeiten]\n    check -- nein --> error[Fehler melden]\n    work --> stop([Ende])\n    error --> stop"),
		new("sequence", "Sequence Diagram", "sequenceDiagram\n    A->>B: Nachricht",
			"sequenceDiagram\n    autonumber\n    actor user as Benutzer\n    participant app as App\n    participant db as Datenbank\n    user->>app: Anmelden\n    app->>db: Benutzer prüfen\n    db-->>app: Ergebnis\n    alt gültig\n        app-->>user: Willkommen\n    else ungültig\n        app-->>user: Fehlermeldung\n    end\n    Note over app,db: Verbindung über TLS"),
		new("class", "Class Diagram", "classDiagram\n    class A",
			"classDiagram\n    class Dokument {\n        +string Titel\n        +DateTime Geaendert\n        +Speichern() bool\n    }\n    class Abschnitt {\n        +string Name\n        +int Ebene\n    }\n    class Abbildung {\n        +string Pfad\n    }\n    Dokument \"1\" *-- \"*\" Abschnitt : enthält\n    Abschnitt \"1\" o-- \"*\" Abbildung : zeigt"),
		new("state", "State Diagram", "stateDiagram-v2\n    [*] --> A\n    A --> [*]",
			"stateDiagram-v2\n    [*] --> Entwurf\n    Entwurf --> Review : einreichen\n    Review --> Entwurf : ablehnen\n    Review --> Freigegeben : freigeben\n    Freigegeben --> [*]\n    state Review {\n        [*] --> Lesen\n        Lesen --> Kommentieren\n        Kommentieren --> [*]\n    }"),
		new("er", "Entity Relationship Diagram", "erDiagram\n    A ||--o{ B : \"hat\"",
			"erDiagram\n    KUNDE ||--o{ BESTELLUNG : \"gibt auf\"\n    BESTELLUNG ||--|{ POSITION : \"enthält\"\n    PRODUKT ||--o{ POSITION : \"kommt vor in\"\n    KUNDE {\n        int id PK\n        string name\n        string mail\n    }\n    BESTELLUNG {\n        int id PK\n        int kunde_id FK\n        date datum\n    }"),
		new("journey", "User Journey", "journey\n    title Titel\n    section Abschnitt\n        Schritt: 3: Person",
			"journey\n    title Ein Dokument erstellen\n    section Vorbereiten\n        Vorlage wählen: 4: Autor\n        Gliederung anlegen: 3: Autor\n    section Schreiben\n        Text verfassen: 5: Autor\n        Bilder einfügen: 2: Autor, Grafik\n    section Abschliessen\n        Review: 3: Autor, Lektor\n        Veröffentlichen: 5: Autor"),
		new("gantt", "Gantt", "gantt\n    dateFormat YYYY-MM-DD\n    section Abschnitt\n        Aufgabe :a1, 2026-01-05, 7d",
			"gantt\n    title Projektplan\n    dateFormat YYYY-MM-DD\n    axisFormat %d.%m.\n    section Konzept\n        Anforderungen :done, a1, 2026-01-05, 5d\n        Entwurf :active, a2, after a1, 7d\n    section Umsetzung\n        Entwicklung :b1, after a2, 14d\n        Test :b2, after b1, 5d\n    section Abschluss\n        Release :milestone, m1, after b2, 0d"),
		new("pie", "Pie Chart", "pie\n    \"A\" : 50\n    \"B\" : 50",
			"pie showData\n    title Dokumenttypen\n    \"Anleitung\" : 42\n    \"Übung\" : 28\n    \"Referenz\" : 18\n    \"Sonstiges\" : 12"),
		new("quadrant", "Quadrant Chart", "quadrantChart\n    x-axis Niedrig --> Hoch\n    y-axis Niedrig --> Hoch\n    Punkt: [0.5, 0.5]",
			"quadrantChart\n    title Aufwand und Nutzen\n    x-axis Geringer Aufwand --> Hoher Aufwand\n    y-axis Geringer Nutzen --> Hoher Nutzen\n    quadrant-1 Planen\n    quadrant-2 Sofort umsetzen\n    quadrant-3 Aufschieben\n    quadrant-4 Vermeiden\n    Suche: [0.3, 0.8]\n    Export: [0.7, 0.75]\n    Themes: [0.6, 0.3]\n    Tooltips: [0.2, 0.25]"),
		new("requirement", "Requirement Diagram", "requirementDiagram\n    requirement req1 {\n        id: 1\n        text: Anforderung\n    }",
			"requirementDiagram\n    requirement export_req {\n        id: 1\n        text: Dokumente als PDF exportieren\n        risk: medium\n        verifymethod: test\n    }\n    functionalRequirement toc_req {\n        id: 1.1\n        text: Inhaltsverzeichnis erzeugen\n        risk: low\n        verifymethod: inspection\n    }\n    element pdf_export {\n        type: Modul\n    }\n    pdf_export - satisfies -> export_req\n    export_req - contains -> toc_req"),
		new("git", "Git Graph", "gitGraph\n    commit", "gitGraph\n    commit id: \"Start\"\n    branch feature\n    checkout feature\n    commit id: \"Funktion A\"\n    commit id: \"Tests\"\n    checkout main\n    commit id: \"Hotfix\"\n    merge feature tag: \"v1.0\"\n    commit"),
		new("c4", "C4 Context", "C4Context\n    Person(user, \"Benutzer\")\n    System(sys, \"System\")\n    Rel(user, sys, \"nutzt\")",
			"C4Context\n    title Systemkontext\n    Person(author, \"Autor\", \"Schreibt Dokumentationen\")\n    System(editor, \"Markdown-Editor\", \"Bearbeiten, Vorschau, Export\")\n    System_Ext(web, \"Website\", \"Veröffentlicht die Dokumente\")\n    Rel(author, editor, \"bearbeitet Dokumente mit\")\n    Rel(editor, web, \"exportiert nach\", \"HTML\")"),
		new("mindmap", "Mindmap", "mindmap\n    root((Thema))\n        Idee",
			"mindmap\n    root((Dokumentation))\n        Planung\n            Zielgruppe\n            Gliederung\n        Inhalt\n            Text\n            Bilder\n            Diagramme\n        Qualität\n            Review\n            Rechtschreibung"),
		new("timeline", "Timeline", "timeline\n    2026 : Ereignis",
			"timeline\n    title Versionen\n    section 2025\n        Q3 : Erste Skripte\n        Q4 : Konzept der App\n    section 2026\n        Q1 : Version 0.5\n        Q4 : Version 1.0 : Mermaid-Menü"),
		new("sankey", "Sankey", "sankey-beta\nA,B,10",
			"sankey-beta\nBudget,Personal,60\nBudget,Sachkosten,25\nBudget,Reserve,15\nPersonal,Entwicklung,40\nPersonal,Test,20"),
		new("xychart", "XY Chart", "xychart-beta\n    x-axis [A, B, C]\n    bar [1, 2, 3]",
			"xychart-beta\n    title \"Seitenaufrufe je Monat\"\n    x-axis [\"Jan\", \"Feb\", \"Mär\", \"Apr\", \"Mai\", \"Jun\"]\n    y-axis \"Aufrufe\" 0 --> 5000\n    bar [1200, 1800, 2500, 2100, 3400, 4200]\n    line [1200, 1800, 2500, 2100, 3400, 4200]"),
		new("block", "Block Diagram", "block-beta\n    A B C",
			"block-beta\n    columns 3\n    eingabe[\"Eingabe\"] space ausgabe[\"Ausgabe\"]\n    space verarbeitung[\"Verarbeitung\"] space\n    eingabe --> verarbeitung\n    verarbeitung --> ausgabe")
	];
}
