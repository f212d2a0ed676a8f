/*
 * Builds the per-component assessment list for the equipment report from the finished test items
 * and from state captured during testing, such as visual defects, USB ports, pressed keys, sensor
 * readings and network adapters. BuildComponentAssessments walks each test, turns its outcome into
 * one or more ComponentAssessmentRecord entries and leans on helpers for the details.
 * VisualComponentKey sorts a free-text inspection item into a component key. VisualDefectKey
 * refines that key into a defect-specific one. ComponentName turns keys into Portuguese display
 * names. The order of the records in the result follows the order in which the tests are visited.
 */
using System.Buffers;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;
using NAudio.Wave;
using OpenCvSharp;
using QRCoder;

namespace Lorvimex.EquipmentTest
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Yields records in a fixed order: visual items first, then functional tests, sensors,
        /// video, network and finally the load tests. A test that FindTest does not return adds
        /// nothing. Status text is "Aprovado" or "Reprovado" when the captured state decides it;
        /// otherwise it falls back to the test's own StatusLabel.
        /// </summary>
        private IReadOnlyList<ComponentAssessmentRecord> BuildComponentAssessments()
        {
            var result = new List<ComponentAssessmentRecord>();
            var visual = FindTest("visual");
            if (visual is not null && _profile is not null)
            {
                // Only runs when a profile is loaded, because the visual checklist depends on the
                // equipment kind. Every checklist item gets a record, defective or not.
                foreach (var item in VisualGroupsFor(_profile.Kind).SelectMany(x => x.Items))
                {
                    var defective = _visualDefects.Contains(item);
                    // A skipped inspection keeps its label for every item. A listed defect fails
                    // its item. An item with no defect passes when the inspection passed, or when
                    // it failed because other items were marked defective. For example, in a
                    // Failed inspection with two defects recorded, every other item reads
                    // "Aprovado". In any other case the test label is kept.
                    var status = visual.Status == TestStatus.Skipped ? visual.StatusLabel : defective ? "Reprovado" : visual.Status is TestStatus.Passed or TestStatus.PassedWithNotes || visual.Status == TestStatus.Failed && _visualDefects.Count > 0 ? "Aprovado" : visual.StatusLabel;
                    // The record key comes from VisualDefectKey, which may carry a defect suffix.
                    // The display name comes from the plain component key, because ComponentName
                    // only knows base keys.
                    var key = VisualComponentKey(item); result.Add(new ComponentAssessmentRecord(VisualDefectKey(item), ComponentName(key), "Visual", status, defective ? item : "Verificado sem avaria: " + item));
                }
                // Covers an inspection failed without any specific defect ticked, so the failure
                // still shows up as a general visual record.
                if (visual.Status == TestStatus.Failed && _visualDefects.Count == 0) AddAssessment("visual_general", "Visual", "Reprovado", visual.Detail, result);
            }
            var usb = FindTest("usb");
            if (usb is not null)
            {
                // With no ports recorded, a single record carries the overall USB result.
                // Otherwise each physical port gets its own record, and a port neither passed nor
                // failed inherits the test label.
                if (_usbPorts.Count == 0) AddAssessment("usb", "Funcional", usb.StatusLabel, usb.Detail, result);
                foreach (var port in _usbPorts) { var status = port.Passed ? "Aprovado" : port.Failed ? "Reprovado" : usb.StatusLabel; AddAssessment("usb", "Funcional", status, $"Porta física {port.Number}: {(string.IsNullOrWhiteSpace(port.Device) ? "sem dispositivo de referência registrado" : port.Device)}", result); }
            }
            var keyboard = FindTest("keyboard");
            // Lists expected keys never pressed, compared case-insensitively and capped at 24 so
            // the detail text stays bounded.
            if (keyboard is not null) { var missing = _keyboardExpected.Except(_pressedKeys, StringComparer.OrdinalIgnoreCase).Take(24).ToArray(); var detail = missing.Length == 0 ? keyboard.Detail : keyboard.Detail + " · Sem resposta: " + string.Join(", ", missing); AddAssessment("keyboard", "Funcional", keyboard.StatusLabel, detail, result); }
            var webcam = FindTest("webcam");
            if (webcam is not null)
            {
                // Either the live signal flag or an "OK" marker in the saved detail text counts as
                // proof, so a result restored from detail text still approves the device.
                var camera = _cameraSignal || webcam.Detail.Contains("Webcam: OK", StringComparison.OrdinalIgnoreCase); var microphone = _microphoneSignal || webcam.Detail.Contains("Microfone: OK", StringComparison.OrdinalIgnoreCase);
                AddAssessment("webcam", "Funcional", WebcamOutcome(camera, webcam), camera ? "Sequência real de quadros recebida" : webcam.Detail, result);
                // The microphone is assessed only on notebooks. Both records share WebcamOutcome
                // with their own proof flag.
                if (_profile?.Kind == EquipmentKind.Notebook) AddAssessment("microphone", "Funcional", WebcamOutcome(microphone, webcam), microphone ? "Nível real de voz capturado" : webcam.Detail, result);
            }
            var touchpad = FindTest("touchpad");
            if (touchpad is not null)
            {
                AddAssessment("touchpad", "Funcional", touchpad.StatusLabel, $"Cobertura registrada: {_touchpadCoverage}% · {touchpad.Detail}", result);
                // Both buttons count as confirmed if the whole touchpad test passed or both clicks
                // were seen. If the test passed only with notes and a click is missing, the
                // buttons fail. For example, PassedWithNotes with left=true and right=false gives
                // "Reprovado".
                var buttonsConfirmed = touchpad.Status == TestStatus.Passed || (_touchpadLeft && _touchpadRight); var buttonStatus = touchpad.Status == TestStatus.Skipped ? touchpad.StatusLabel : buttonsConfirmed ? "Aprovado" : touchpad.Status is TestStatus.Passed or TestStatus.PassedWithNotes ? "Reprovado" : touchpad.StatusLabel;
                AddAssessment("touchpad_buttons", "Funcional", buttonStatus, "Botão esquerdo: " + (_touchpadLeft ? "OK" : "sem confirmação") + " · direito: " + (_touchpadRight ? "OK" : "sem confirmação"), result);
            }
            // Fan and temperature readings share one helper; the boolean picks fan keys, the RPM
            // unit and the fan failure rule.
            AddSensorAssessments(result, FindTest("fan"), _lastFanReadings, true);
            AddSensorAssessments(result, FindTest("temperature"), _lastTemperatureReadings, false);
            // Each of these calls pairs a test id with a component key, for example the "audio"
            // test with "speakers" and "pixels" with "screen".
            AddTestAssessment("cpu", "cpu", result, "Funcional");
            AddTestAssessment("memory", "memory", result, "Funcional");
            AddTestAssessment("storage", "storage", result, "Funcional");
            AddTestAssessment("battery", "battery", result, "Funcional");
            AddTestAssessment("audio", "speakers", result, "Funcional");
            AddTestAssessment("power", "power_button", result, "Funcional");
            AddTestAssessment("pixels", "screen", result, "Funcional");
            var video = FindTest("video");
            // One video test feeds three records. The GPU passes only if hardware reports video
            // healthy. The monitor passes only if at least one monitor was detected. Video ports
            // simply mirror the test label.
            if (video is not null) { var complete = video.Status is TestStatus.Passed or TestStatus.PassedWithNotes; AddAssessment("gpu", "Funcional", video.Status == TestStatus.Skipped ? video.StatusLabel : complete ? _hardware.VideoHealthy ? "Aprovado" : "Reprovado" : video.StatusLabel, video.Detail, result); AddAssessment("monitor", "Funcional", video.Status == TestStatus.Skipped ? video.StatusLabel : complete ? _hardware.Monitors.Count > 0 ? "Aprovado" : "Reprovado" : video.StatusLabel, video.Detail, result); AddAssessment("video_ports", "Funcional", video.StatusLabel, "Portas físicas de vídeo · " + video.Detail, result); }
            var network = FindTest("network");
            // Adapters are split into Wi-Fi and wired groups, and a group is healthy if any
            // adapter in it is connected. If no adapter state was captured, a single generic
            // network record uses the test result.
            if (network is not null) { foreach (var group in _networkStates.GroupBy(x => x.IsWifi)) { var healthy = group.Any(x => x.Connected); var status = network.Status == TestStatus.Skipped ? network.StatusLabel : healthy ? "Aprovado" : network.Status is TestStatus.Passed or TestStatus.PassedWithNotes ? "Reprovado" : network.StatusLabel; AddAssessment(group.Key ? "wireless" : "ethernet", "Funcional", status, string.Join(" | ", group.Select(x => $"{x.Name}: {x.Status}, {x.IpAddress}")), result); } if (_networkStates.Count == 0) AddAssessment("network", "Funcional", network.StatusLabel, network.Detail, result); }
            // "gpu" appears a second time here under the "Carga" category, so the video check and
            // the load test are reported separately.
            AddTestAssessment("gpu", "gpu", result, "Carga");
            AddTestAssessment("psu", "power_supply", result, "Carga");
            return result;
        }

        /// <summary>
        /// With no readings, one placeholder record reports the test result as it stands. Otherwise
        /// readings are grouped by SensorCategory, and each group becomes one record whose status
        /// fails if any reading in it fails SensorFailed.
        /// </summary>
        private static void AddSensorAssessments(List<ComponentAssessmentRecord> result,TestItem? test,IReadOnlyList<SensorReading> readings,bool fan)
        {
            if(test is null) return;
            if(readings.Count==0){var key=fan?"fan_sensor":"thermal_sensors";result.Add(new ComponentAssessmentRecord(key,ComponentName(key),fan?"Rotação":"Temperatura",test.StatusLabel,test.Detail));return;}
            foreach(var group in readings.GroupBy(SensorCategory))
            {
                // Category names map onto component keys, and unknown categories fall to "fan" or
                // "motherboard". For example, a fan group labelled "Placa-mãe / CPU" becomes
                // "cpu_fan".
                var key=fan?group.Key switch{"GPU"=>"gpu_fan","CPU" or "Placa-mãe / CPU"=>"cpu_fan",_=>"fan"}:group.Key switch{"GPU"=>"gpu","CPU"=>"cpu","Armazenamento"=>"storage",_=>"motherboard"};
                var failed=group.Any(x=>SensorFailed(x,fan));
                var status=test.Status==TestStatus.Skipped?test.StatusLabel:failed?"Reprovado":"Aprovado";
                var unit=fan?"RPM":"°C";
                // The detail lists every reading in the group with one decimal and the unit,
                // joined by " | ".
                result.Add(new ComponentAssessmentRecord(key,ComponentName(key),fan?"Rotação":"Temperatura",status,string.Join(" | ",group.Select(x=>$"{x.Hardware} {x.Name}: {x.Value:0.0} {unit}"))));
            }
        }

        /// <summary>
        /// Matches lowercase keywords in priority order and returns on the first hit, so reordering
        /// the checks changes the results. Any item mentioning "flat" is treated as a ribbon cable
        /// before any other rule runs. For example, "Flat do teclado rompido" gives
        /// "keyboard_cable" and not "keyboard". Items that match nothing fall to "chassis".
        /// </summary>
        private static string VisualComponentKey(string item)
        {
            var value = item.ToLowerInvariant();
            if (value.Contains("bios") && value.Contains("senha")) return "bios_password";
            if (value.Contains("sistema") && value.Contains("senha")) return "system_password";
            if (value.Contains("flat"))
            {
                if (value.Contains("sata") || value.Contains("hd") || value.Contains("ssd")) return "ssd_cable";
                if (value.Contains("wi-fi") || value.Contains("wifi")) return "wifi_cable";
                if (value.Contains("webcam")) return "webcam_cable";
                if (value.Contains("botão power")) return "power_button_cable";
                if (value.Contains("teclado")) return "keyboard_cable";
                if (value.Contains("touchpad")) return "touchpad_cable";
                if (value.Contains("trackpoint")) return "trackpoint_cable";
                if (value.Contains("biométrico")) return "fingerprint_cable";
                if (value.Contains("bateria")) return "battery_cable";
                if (value.Contains("tela")) return "screen_cable";
                if (value.Contains("i/o")) return "io_cable";
                return "internal_cables";
            }
            if (value.Contains("wireless")) return "wireless";
            if (value.Contains("placa-mãe")) return "motherboard";
            // Only a leading "bateria" means the battery itself; mid-text mentions are left to
            // later rules.
            if (value.StartsWith("bateria")) return "battery";
            // Touchpad items mentioning a button or key go to the buttons component. This rule
            // must come before the keyboard rule, which also matches "tecla".
            if (value.Contains("touchpad")) return value.Contains("botão") || value.Contains("tecla") ? "touchpad_buttons" : "touchpad";
            if (value.Contains("tecla") || value.Contains("teclado")) return "keyboard";
            if (value.Contains("moldura")) return "bezel";
            if (value.Contains("tela") || value.Contains("vidro lateral")) return "screen";
            if (value.Contains("dobradiça") || value.Contains("articulação")) return "hinges";
            if (value.Contains("palmrest")) return "palmrest";
            // "tampa superior" is checked before the bare "tampa", otherwise top covers would map
            // to the generic cover.
            if (value.Contains("tampa superior")) return "top_cover";
            if (value.Contains("tampa")) return "cover";
            if (value.Contains("parafuso")) return "fasteners";
            if (value.Contains("pé") || value.Contains("pés")) return "rubber_feet";
            if (value.Contains("porta usb")) return "usb";
            if (value.Contains("porta de rede")) return "ethernet";
            if (value.Contains("porta de vídeo")) return "video_ports";
            if (value.Contains("áudio")) return "audio_ports";
            if (value.Contains("botão power")) return "power_button";
            if (value.Contains("cooler") || value.Contains("ventoinha") || value.Contains("radiador") || value.Contains("water cooler")) return "fan";
            if (value.Contains("líquido") || value.Contains("oxidação")) return "oxidation";
            if (value.Contains("carregador")) return "charger";
            if (value.Contains("cabo") || value.Contains("conector de energia")) return "internal_cables";
            if (value.Contains("etiqueta")) return "asset_label";
            if (value.Contains("poeira") || value.Contains("suja") || value.Contains("sujeira")) return "cleaning";
            if (value.Contains("suporte") || value.Contains("pedestal")) return "stand";
            if (value.Contains("iluminação")) return "lighting";
            if (value.Contains("conector") || value.Contains("porta")) return "connectors";
            return "chassis";
        }

        /// <summary>
        /// Strips the component's display prefix from a defect label to leave only the variation.
        /// Matching ignores case and the remainder is trimmed. For example, "Tampa inferior
        /// trincada" with "cover" gives "trincada". The longer cover prefix is tried first, so
        /// "Tampa " alone does not leave "inferior trincada". A label with no matching prefix is
        /// returned unchanged.
        /// </summary>
        private static string VariationLabel(string defect, string componentKey)
        {
            var prefixes = componentKey switch
            {
                "screen" => new[]{"Tela "},
                "palmrest" => new[]{"Palmrest "},
                "top_cover" => new[]{"Tampa superior "},
                "cover" => new[]{"Tampa inferior ", "Tampa "},
                "wireless" => new[]{"Placa Wireless "},
                "battery" => new[]{"Bateria "},
                "ssd_cable" => new[]{"Flat SATA / HD / SSD "},
                "screen_cable" => new[]{"Flat da tela "},
                "wifi_cable" => new[]{"Flat do Wi-Fi "},
                "io_cable" => new[]{"Flat de I/O "},
                "webcam_cable" => new[]{"Flat da webcam "},
                "power_button_cable" => new[]{"Flat do botão power "},
                "keyboard_cable" => new[]{"Flat do teclado "},
                "touchpad_cable" => new[]{"Flat do touchpad "},
                "trackpoint_cable" => new[]{"Flat do TrackPoint "},
                "fingerprint_cable" => new[]{"Flat do leitor biométrico "},
                "battery_cable" => new[]{"Flat da bateria "},
                _ => new[]{ComponentName(componentKey) + " "}
            };
            foreach(var prefix in prefixes)
                if(defect.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))
                    return defect[prefix.Length..].Trim();
            return defect;
        }

        /// <summary>
        /// Refines the base component key with keyword tests into a defect-specific key, and falls
        /// back to the base key when no keyword matches. For example, "Bateria estufada" maps to
        /// "battery", then to "battery_swollen".
        /// </summary>
        private static string VisualDefectKey(string item)
        {
            var value=item.ToLowerInvariant();
            var component=VisualComponentKey(item);
            // Every cable key can gain the suffix _torn, _oxidized or _missing, and these are
            // checked in that order.
            if(component.EndsWith("_cable",StringComparison.Ordinal)){if(value.Contains("rompido") || value.Contains("rasgado")) return component+"_torn";if(value.Contains("oxidado")) return component+"_oxidized";if(value.Contains("faltando")) return component+"_missing";return component;}
            // The ternary chain is ordered, so earlier words win. "distorcida" counts as
            // distortion only without "cores", since faded-colour labels also contain "cores".
            if(component=="screen")return value.Contains("linha")?"screen_lines":value.Contains("pixel")?"screen_pixels":value.Contains("cintil")?"screen_flickering":value.Contains("borrad")?"screen_blurry":value.Contains("distorcida") && !value.Contains("cores")?"screen_distorted":value.Contains("cores")?"screen_faded_colors":value.Contains("vazamento")?"screen_light_leak":value.Contains("mancha escura") || value.Contains("burn-in")?"screen_dark_patch":value.Contains("pressão")?"screen_pressure_marks":value.Contains("bolhas")?"screen_bubbles":value.Contains("faltando")?"screen_missing":value.Contains("trincada") || value.Contains("quebrada")?"screen_broken":value.Contains("riscada")?"screen_scratched":value.Contains("manchada")?"screen_stained":"screen";
            if(component=="wireless")return value.Contains("faltando")?"wireless_missing":value.Contains("não detectada")?"wireless_not_detected":value.Contains("instável")?"wireless_unstable":value.Contains("não conecta")?"wireless_no_connection":"wireless";
            // "autonomia baixa" is tested before "sem autonomia", and the latter deliberately
            // returns the bare "battery" key. Items matching nothing here fall through to the
            // final return.
            if(component=="battery"){if(value.Contains("autonomia baixa"))return "battery_low_runtime";if(value.Contains("sem autonomia"))return "battery";if(value.Contains("estufada"))return "battery_swollen";if(value.Contains("faltando"))return "battery_missing";if(value.Contains("não detectada"))return "battery_not_detected";if(value.Contains("não carrega"))return "battery_not_charging";if(value.Contains("saúde degradada"))return "battery_degraded";}
            if(component=="motherboard"){if(value.Contains("não liga"))return "motherboard_no_power";if(value.Contains("sem post") || value.Contains("inicialização"))return "motherboard_no_post";if(value.Contains("curto-circuito"))return "motherboard_short";if(value.Contains("oxidação") || value.Contains("líquido"))return "motherboard_oxidized";if(value.Contains("circuito de carga"))return "motherboard_charging";if(value.Contains("bios") || value.Contains("firmware"))return "motherboard_bios";if(value.Contains("porta") || value.Contains("controlador"))return "motherboard_ports";if(value.Contains("intermitente"))return "motherboard_intermittent";if(value.Contains("faltando"))return "motherboard_missing";}
            if(component=="top_cover"){if(value.Contains("amassada"))return "top_cover_dented";if(value.Contains("riscada"))return "top_cover_scratched";if(value.Contains("quebrada"))return "top_cover_broken";if(value.Contains("trincada"))return "top_cover_cracked";if(value.Contains("faltando"))return "top_cover_missing";if(value.Contains("empenada"))return "top_cover_bent";if(value.Contains("gap") || value.Contains("abertura"))return "top_cover_gap";}
            if(component=="palmrest"){if(value.Contains("trincado"))return "palmrest_cracked";if(value.Contains("quebrado"))return "palmrest_broken";if(value.Contains("faltando"))return "palmrest_missing";if(value.Contains("riscado"))return "palmrest_scratched";if(value.Contains("gap") || value.Contains("desencaixado"))return "palmrest_gap";}
            // A missing cover splits by whether the label mentions "rj45".
            if(component=="cover")return value.Contains("trincada")?"cover_cracked":value.Contains("quebrada")?"cover_broken":value.Contains("faltando")?(value.Contains("rj45")?"cover_rj45_missing":"cover_missing"):value.Contains("gap") || value.Contains("abertura")?"cover_gap":component;
            if(component=="bezel")return value.Contains("trincada")?"bezel_cracked":value.Contains("quebrada")?"bezel_broken":value.Contains("faltando")?"bezel_missing":value.Contains("desencaixada")?"bezel_loose":component;
            if(component=="hinges")return value.Contains("solta")?"hinges_loose":value.Contains("quebrada")?"hinges_broken":component;
            if(component=="keyboard")return value.Contains("faltando tecla") || value.Contains("teclas faltando")?"keyboard_missing_keys":value.Contains("apagada")?"keyboard_faded_keys":value.Contains("quebrada")?"keyboard_broken_keys":value.Contains("solta")?"keyboard_loose_keys":component;
            if(component=="touchpad")return value.Contains("quebrado")?"touchpad_broken":value.Contains("trincado")?"touchpad_cracked":component;
            return component;
        }

        /// <summary>
        /// Translates component keys into display names. An unknown key, including suffixed defect
        /// keys such as "screen_lines", is returned unchanged.
        /// </summary>
        private static string ComponentName(string key) => key switch { "screen" => "Tela", "palmrest" => "Palmrest", "touchpad" => "Touchpad", "touchpad_buttons" => "Botões do touchpad", "bezel" => "Moldura", "cover" => "Tampas", "top_cover" => "Tampa superior", "usb" => "Portas USB", "keyboard" => "Teclado", "webcam" => "Webcam", "microphone" => "Microfone", "speakers" => "Alto-falantes", "fan" => "Coolers", "cpu_fan" => "Cooler da CPU", "gpu_fan" => "Cooler da GPU", "fan_sensor" => "Sensores de rotação", "cpu" => "Processador / CPU", "memory" => "Memória RAM", "gpu" => "Placa de vídeo / GPU", "motherboard" => "Placa-mãe", "storage" => "SSD / HD", "battery" => "Bateria", "wireless" => "Placa Wireless", "ethernet" => "Rede cabeada", "network" => "Adaptadores de rede", "monitor" => "Monitor / painel", "video_ports" => "Portas de vídeo", "audio_ports" => "Conectores de áudio", "power_button" => "Botão power", "power_supply" => "Fonte de alimentação", "hinges" => "Dobradiças", "chassis" => "Carcaça / gabinete", "fasteners" => "Parafusos e fixação", "rubber_feet" => "Pés de borracha", "connectors" => "Conectores e portas", "charger" => "Carregador", "oxidation" => "Oxidação ou líquido", "internal_cables" => "Cabos internos", "ssd_cable" => "Flat SATA / HD / SSD", "screen_cable" => "Flat da tela", "wifi_cable" => "Flat do Wi-Fi", "io_cable" => "Flat de I/O", "webcam_cable" => "Flat da webcam", "power_button_cable" => "Flat do botão power", "keyboard_cable" => "Flat do teclado", "touchpad_cable" => "Flat do touchpad", "trackpoint_cable" => "Flat do TrackPoint", "fingerprint_cable" => "Flat do leitor biométrico", "battery_cable" => "Flat da bateria", "asset_label" => "Etiqueta de identificação", "cleaning" => "Limpeza física", "stand" => "Suporte / pedestal", "lighting" => "Iluminação / acabamento", "thermal_sensors" => "Sensores de temperatura", "visual_general" => "Inspeção visual geral", "bios_password" => "BIOS protegida por senha", "system_password" => "Sistema protegido por senha", _ => key };
    }
}
