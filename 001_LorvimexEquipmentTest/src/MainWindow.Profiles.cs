/*
 * Part of the main window that holds the equipment-type catalogue, the visual defect checklists
 * for each kind of machine, helpers that turn test results into component assessment records, and
 * the record used for a saved session. When AddTestAssessment is called, it looks up a test by id
 * through FindTest over the window's _tests collection. If a test is found, it passes that test's
 * status label and detail to AddAssessment, which builds the record and appends it to the caller's
 * list. The profile and checklist arrays are static and read-only, so every window instance shares
 * them.
 */
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;

namespace Lorvimex.EquipmentTest;

public partial class MainWindow : Window
{
    /// <summary>
    /// Six profiles, one per EquipmentKind value listed here, each pairing the kind with a display
    /// name, a glyph and a short Portuguese description. Entries appear in array order.
    /// </summary>
    private static readonly EquipmentProfile[] Profiles =
    {
        new(EquipmentKind.Notebook, "Notebook", "▱", "Portátil com teclado, touchpad e bateria integrados"),
        new(EquipmentKind.Desktop, "Desktop", "▣", "Gabinete e monitor separados"),
        new(EquipmentKind.AllInOne, "All in One", "▰", "Monitor e computador integrados"),
        new(EquipmentKind.MiniPc, "Mini PC", "▦", "Compacto, thin client ou micro desktop"),
        new(EquipmentKind.Gamer, "PC Gamer", "⚡", "Inclui diagnóstico gráfico e carga controlada"),
        new(EquipmentKind.Other, "Outra máquina", "◇", "Workstation, servidor, tablet ou categoria especial")
    };

    /// <summary>
    /// The component name is resolved through ComponentName(key) when the record is created, so key
    /// must be a value that method understands. The method only appends to the caller-owned list
    /// and never checks for an existing entry with the same key, so repeated calls add duplicates.
    /// </summary>
    private void AddAssessment(string key, string evidenceType, string status, string detail, List<ComponentAssessmentRecord> result) => result.Add(new(key, ComponentName(key), evidenceType, status, detail));

    /// <summary>
    /// This is a linear search that returns the first test whose Id matches by ordinal,
    /// case-sensitive string equality. It returns null when no test has that id, and if two tests
    /// share an id the later one is never found.
    /// </summary>
    private TestItem? FindTest(string id) => _tests.FirstOrDefault(x => x.Id == id);

    /// <summary>
    /// evidenceType defaults to "Funcional", so callers only pass it for other kinds of evidence.
    /// </summary>
    private void AddTestAssessment(string id, string key, List<ComponentAssessmentRecord> result, string evidenceType = "Funcional")
    {
        var test = FindTest(id);
        // An unknown id is skipped silently: no record is added, and the component is simply
        // absent from the result rather than reported as missing.
        if (test != null)
        {
            AddAssessment(key, evidenceType, test.StatusLabel, test.Detail, result);
        }
    }


    /// <summary>
    /// Each entry pairs a group heading with its defect options. The flat-cable group repeats the
    /// same four conditions (with defect, torn, oxidized, missing) for each internal cable, giving
    /// 44 options.
    /// </summary>
    private static readonly (string Group, string[] Options)[] NotebookVisualGroups =
    {
        ("Tela, moldura e dobradiças", new[] { "Moldura trincada", "Moldura faltando pedaço", "Moldura desencaixada", "Tela sem imagem", "Tela com linhas", "Tela com pixels defeituosos", "Tela cintilando ou piscando", "Tela com imagem borrada", "Tela com imagem distorcida", "Tela com cores desbotadas ou distorcidas", "Tela com vazamento de luz", "Tela com mancha escura ou burn-in", "Tela com marcas de pressão", "Tela com bolhas ou bolsas de ar", "Tela trincada ou quebrada", "Tela faltando", "Tela riscada", "Tela manchada", "Dobradiça solta", "Dobradiça quebrada", "Tampa abre ou fecha com dificuldade" }), ("Palmrest, teclado e touchpad", new[] { "Palmrest quebrado", "Palmrest trincado", "Palmrest faltando pedaço", "Faltando teclas", "Teclas apagadas", "Teclas quebradas ou soltas", "Teclado afundado ou estufado", "Touchpad quebrado ou trincado", "Faltando botão ou tecla do touchpad", "Botões do touchpad soltos" }), ("Tampa superior e tampa inferior", new[] { "Tampa inferior trincada", "Tampa inferior quebrada", "Tampa inferior faltando pedaço", "Tampa superior amassada", "Tampa superior quebrada", "Tampa superior trincada", "Tampa superior muito riscada", "Tampa superior faltando", "Tampa superior empenada", "Tampa superior com GAP ou abertura", "Carcaça empenada" }), ("Flats e cabos internos", new[] { "Flat SATA / HD / SSD com defeito", "Flat SATA / HD / SSD rompido ou rasgado", "Flat SATA / HD / SSD oxidado", "Flat SATA / HD / SSD faltando", "Flat da tela com defeito", "Flat da tela rompido ou rasgado", "Flat da tela oxidado", "Flat da tela faltando", "Flat de I/O com defeito", "Flat de I/O rompido ou rasgado", "Flat de I/O oxidado", "Flat de I/O faltando", "Flat da webcam com defeito", "Flat da webcam rompido ou rasgado", "Flat da webcam oxidado", "Flat da webcam faltando", "Flat do botão power com defeito", "Flat do botão power rompido ou rasgado", "Flat do botão power oxidado", "Flat do botão power faltando", "Flat do teclado com defeito", "Flat do teclado rompido ou rasgado", "Flat do teclado oxidado", "Flat do teclado faltando", "Flat do touchpad com defeito", "Flat do touchpad rompido ou rasgado", "Flat do touchpad oxidado", "Flat do touchpad faltando", "Flat do TrackPoint com defeito", "Flat do TrackPoint rompido ou rasgado", "Flat do TrackPoint oxidado", "Flat do TrackPoint faltando", "Flat do leitor biométrico com defeito", "Flat do leitor biométrico rompido ou rasgado", "Flat do leitor biométrico oxidado", "Flat do leitor biométrico faltando", "Flat da bateria com defeito", "Flat da bateria rompido ou rasgado", "Flat da bateria oxidado", "Flat da bateria faltando", "Flat do Wi-Fi com defeito", "Flat do Wi-Fi rompido ou rasgado", "Flat do Wi-Fi oxidado", "Flat do Wi-Fi faltando" }), ("Wireless e bateria", new[] { "Placa Wireless com defeito", "Placa Wireless faltando", "Placa Wireless não detectada", "Placa Wireless com conexão instável", "Placa Wireless não conecta", "Bateria sem autonomia", "Bateria com autonomia baixa", "Bateria estufada", "Bateria faltando", "Bateria não detectada", "Bateria não carrega", "Bateria com saúde degradada" }), ("Placa-mãe", new[] { "Placa-mãe não liga", "Placa-mãe sem POST ou inicialização", "Placa-mãe com curto-circuito", "Placa-mãe com oxidação ou dano por líquido", "Placa-mãe com circuito de carga defeituoso", "Placa-mãe com falha de BIOS ou firmware", "Placa-mãe com porta ou controlador defeituoso", "Placa-mãe com falha intermitente", "Placa-mãe faltando" }), ("Fixação, conectores e acabamento", new[] { "Parafusos faltando", "Pés de borracha faltando", "Grade de ventilação quebrada", "Conector ou porta danificada", "Sinais de líquido ou oxidação", "Carcaça muito suja", "Etiqueta de série ou patrimônio ilegível", "Carregador ou cabo danificado" })
    };

    /// <summary>
    /// Desktop checklist has three groups with six, six and five options. Some labels, such as
    /// "Parafusos faltando", are worded exactly as in the other kinds' lists.
    /// </summary>
    private static readonly (string Group, string[] Options)[] DesktopVisualGroups =
    {
        ("Gabinete e estrutura", new[] { "Gabinete amassado ou empenado", "Gabinete trincado ou quebrado", "Tampa lateral faltando", "Pés de borracha faltando", "Parafusos faltando", "Grade de ventilação quebrada" }), ("Painel, botões e conectores", new[] { "Botão power quebrado ou afundado", "Conector ou porta danificada", "Porta USB danificada", "Porta de vídeo danificada", "Porta de rede danificada", "Conector de áudio danificado" }), ("Interior e acabamento", new[] { "Cooler quebrado ou travado", "Cabos internos danificados", "Sinais de líquido ou oxidação", "Excesso de poeira ou sujeira", "Etiqueta de série ou patrimônio ilegível" })
    };

    /// <summary>
    /// All-in-one checklist has three groups of six options each, mixing screen items from the
    /// notebook list with chassis items from the desktop list.
    /// </summary>
    private static readonly (string Group, string[] Options)[] AllInOneVisualGroups =
    {
        ("Tela, moldura e suporte", new[] { "Moldura trincada", "Moldura faltando pedaço", "Tela trincada ou quebrada", "Tela riscada ou manchada", "Suporte ou pedestal quebrado", "Dobradiça ou articulação solta" }), ("Carcaça, botões e conectores", new[] { "Carcaça trincada ou quebrada", "Tampa traseira faltando pedaço", "Botão power quebrado ou afundado", "Conector ou porta danificada", "Porta USB danificada", "Porta de rede danificada" }), ("Ventilação e acabamento", new[] { "Grade de ventilação quebrada", "Cooler quebrado ou travado", "Pés de borracha faltando", "Parafusos faltando", "Sinais de líquido ou oxidação", "Etiqueta de série ou patrimônio ilegível" })
    };

    /// <summary>
    /// Gamer checklist has three groups of six options each, adding items such as the side glass,
    /// fans and liquid cooling.
    /// </summary>
    private static readonly (string Group, string[] Options)[] GamerVisualGroups =
    {
        ("Gabinete e acabamento", new[] { "Gabinete amassado ou empenado", "Vidro lateral trincado ou quebrado", "Tampa lateral faltando", "Pés de borracha faltando", "Parafusos faltando", "Iluminação ou acabamento danificado" }), ("Ventilação e componentes visíveis", new[] { "Cooler quebrado ou travado", "Ventoinha faltando", "Radiador ou water cooler danificado", "Cabos internos danificados", "Conector de energia danificado", "Sinais de líquido ou oxidação" }), ("Painel e conectores", new[] { "Botão power quebrado ou afundado", "Conector ou porta danificada", "Porta USB danificada", "Porta de vídeo danificada", "Porta de rede danificada", "Conector de áudio danificado" })
    };

    /// <summary>
    /// A single group with two password-protection options. It is kept separate from the physical
    /// checklists of the individual kinds.
    /// </summary>
    private static readonly (string Group, string[] Options)[] AccessVisualGroups =
    {
        ("Acesso e segurança", new[] { "BIOS protegida por senha", "Sistema protegido por senha" })
    };

    private string WebcamOutcome(bool signal, TestItem webcam)
    {
        // Skipped is checked first, so a skipped webcam keeps its own label even when signal is
        // true.
        if (webcam.Status == TestStatus.Skipped)
        {
            return webcam.StatusLabel;
        }

        // A detected signal counts as approval whatever the recorded status. For example, a webcam
        // marked Failed with signal true returns "Aprovado", because this check runs before the
        // failure check.
        if (webcam.Status == TestStatus.Passed || signal)
        {
            return "Aprovado";
        }

        // Only Failed and Error map to "Reprovado". Any other status, such as one not yet
        // finished, falls through to the test's own label.
        return webcam.Status is TestStatus.Failed or TestStatus.Error
            ? "Reprovado"
            : webcam.StatusLabel;
    }

    /// <summary>
    /// Snapshot of a diagnostic session: the kind, save time, optional equipment code and start/end
    /// timestamps, plus the per-test results. The battery fields have defaults, so a session can be
    /// built without any battery result; in that case BatteryRuntimeEstimated is false and the
    /// other battery values are null.
    /// </summary>
    private sealed record SessionData(
        Guid SessionId,
        EquipmentKind Kind,
        DateTime SavedAt,
        string? EquipmentCode,
        DateTime? DiagnosticStartedAt,
        DateTime? DiagnosticCompletedAt,
        List<SessionTest> Tests,
        int? BatteryRuntimeMinutes = null,
        string? BatteryTestProfile = null,
        bool BatteryRuntimeEstimated = false,
        DateTime? BatteryTestedAt = null);
}
