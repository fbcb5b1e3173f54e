/*
 * Provides localized user-interface strings for five languages (Portuguese, English, Spanish,
 * French and German) through a single static lookup table. The static constructor picks the
 * starting language from the operating system's UI culture, SetLang can override it later, and T
 * resolves a key against whichever language is current. A lookup never fails outright: a missing
 * language falls back to the English table, a missing key falls back to the English text and then
 * to the key itself, and a bad format call returns the unformatted text.
 */
using System;
using System.Collections.Generic;

namespace TorvaRo {
    /// <summary>
    /// Holds all state in static members, so the chosen language is shared by every caller in the
    /// process, and a SetLang call changes the result of every later T call.
    /// </summary>
    public static class AssetI18n {
        /// <summary>
        /// The outer table maps language codes to key-to-text tables, and its OrdinalIgnoreCase
        /// comparer means "PT" and "pt" find the same entry; the inner tables use the default
        /// comparer, so text keys are case-sensitive. Several texts carry a {0} placeholder that T
        /// fills with string.Format, and its position differs by language (the German uninstall
        /// title puts the name first), which is why callers pass arguments rather than
        /// concatenating text.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Dict = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase) {
            ["pt"] = new Dictionary<string, string> {
                ["form_title"] = "TorvaRo Tracker — Instalador & Teste Rápido",
                ["header_title"] = "TorvaRo Tracker",
                ["header_sub"] = "Configure o token e instale como serviço (removível pelo Painel de Controle).",
                ["lbl_api"] = "URL da API:",
                ["lbl_token"] = "Token da Organização:",
                ["lbl_group"] = "Setor / Grupo:",
                ["chk_probe"] = "Ativar Sonda de Rede (SNMP / LAN)",
                ["btn_install"] = "Instalar Serviço + Enviar Agora",
                ["btn_test"] = "Testar Envio Único",
                ["btn_uninstall"] = "Remover",
                ["status_installed"] = "Status: Instalado em Program Files",
                ["status_not_installed"] = "Status: Ainda não instalado nesta máquina",
                ["status_installing"] = "Instalando serviço e enviando inventário...",
                ["status_install_ok"] = "Instalado e sincronizado! Visível em Programas e Recursos.",
                ["status_install_fail"] = "Falha na instalação.",
                ["status_testing"] = "Coletando e enviando inventário...",
                ["status_test_ok"] = "Envio concluído! Verifique o painel web.",
                ["status_uninstalling"] = "Desinstalação iniciada.",
                ["err_admin_install"] = "Execute como Administrador para instalar o serviço do Windows.",
                ["err_admin_uninstall"] = "Execute como Administrador para desinstalar o serviço.",
                ["msg_install_ok"] = "TorvaRo Tracker instalado com sucesso!\nEle pode ser removido a qualquer momento via Painel de Controle -> Programas e Recursos.",
                ["msg_install_err"] = "Erro ao instalar: {0}",
                ["msg_uninstall_confirm"] = "Deseja remover completamente o TorvaRo Tracker deste computador?",
                ["title_uninstall"] = "Desinstalar {0}",
                ["msg_uninstall_ok"] = "TorvaRo Tracker foi removido com sucesso.",
                ["msg_uninstall_err"] = "Erro durante a desinstalação: {0}",
                ["msg_test_ok"] = "Coleta e envio concluídos! Verifique os logs em:\n{0}"
            },
            ["en"] = new Dictionary<string, string> {
                ["form_title"] = "TorvaRo Tracker — Installer & Quick Test",
                ["header_title"] = "TorvaRo Tracker",
                ["header_sub"] = "Configure the token and install as a service (removable via Control Panel).",
                ["lbl_api"] = "API URL:",
                ["lbl_token"] = "Organization Token:",
                ["lbl_group"] = "Department / Group:",
                ["chk_probe"] = "Enable Network Probe (SNMP / LAN)",
                ["btn_install"] = "Install Service + Send Now",
                ["btn_test"] = "Test Single Send",
                ["btn_uninstall"] = "Uninstall",
                ["status_installed"] = "Status: Installed in Program Files",
                ["status_not_installed"] = "Status: Not yet installed on this machine",
                ["status_installing"] = "Installing service and sending inventory...",
                ["status_install_ok"] = "Installed and synced! Visible in Programs and Features.",
                ["status_install_fail"] = "Installation failed.",
                ["status_testing"] = "Collecting and sending inventory...",
                ["status_test_ok"] = "Send completed! Check the web dashboard.",
                ["status_uninstalling"] = "Uninstallation started.",
                ["err_admin_install"] = "Run as Administrator to install the Windows service.",
                ["err_admin_uninstall"] = "Run as Administrator to uninstall the service.",
                ["msg_install_ok"] = "TorvaRo Tracker installed successfully!\nIt can be removed anytime via Control Panel -> Programs and Features.",
                ["msg_install_err"] = "Installation error: {0}",
                ["msg_uninstall_confirm"] = "Do you want to completely remove TorvaRo Tracker from this computer?",
                ["title_uninstall"] = "Uninstall {0}",
                ["msg_uninstall_ok"] = "TorvaRo Tracker has been removed successfully.",
                ["msg_uninstall_err"] = "Error during uninstallation: {0}",
                ["msg_test_ok"] = "Collection and send completed! Check logs at:\n{0}"
            },
            ["es"] = new Dictionary<string, string> {
                ["form_title"] = "TorvaRo Tracker — Instalador y Prueba Rápida",
                ["header_title"] = "TorvaRo Tracker",
                ["header_sub"] = "Configura el token e instala como servicio (desinstalable desde Panel de Control).",
                ["lbl_api"] = "URL de la API:",
                ["lbl_token"] = "Token de Organización:",
                ["lbl_group"] = "Sector / Grupo:",
                ["chk_probe"] = "Activar Sonda de Red (SNMP / LAN)",
                ["btn_install"] = "Instalar Servicio + Enviar Ahora",
                ["btn_test"] = "Probar Envío Único",
                ["btn_uninstall"] = "Desinstalar",
                ["status_installed"] = "Estado: Instalado en Program Files",
                ["status_not_installed"] = "Estado: Aún no instalado en este equipo",
                ["status_installing"] = "Instalando servicio y enviando inventario...",
                ["status_install_ok"] = "¡Instalado y sincronizado! Visible en Programas y características.",
                ["status_install_fail"] = "Error en la instalación.",
                ["status_testing"] = "Recopilando y enviando inventario...",
                ["status_test_ok"] = "¡Envío completado! Verifica el panel web.",
                ["status_uninstalling"] = "Desinstalación iniciada.",
                ["err_admin_install"] = "Ejecuta como Administrador para instalar el servicio de Windows.",
                ["err_admin_uninstall"] = "Ejecuta como Administrador para desinstalar el servicio.",
                ["msg_install_ok"] = "¡TorvaRo Tracker instalado con éxito!\nSe puede quitar en cualquier momento desde Panel de Control -> Programas y características.",
                ["msg_install_err"] = "Error al instalar: {0}",
                ["msg_uninstall_confirm"] = "¿Deseas eliminar por completo TorvaRo Tracker de este equipo?",
                ["title_uninstall"] = "Desinstalar {0}",
                ["msg_uninstall_ok"] = "TorvaRo Tracker se ha eliminado correctamente.",
                ["msg_uninstall_err"] = "Error durante la desinstalación: {0}",
                ["msg_test_ok"] = "¡Recopilación y envío completados! Revisa los registros en:\n{0}"
            },
            ["fr"] = new Dictionary<string, string> {
                ["form_title"] = "TorvaRo Tracker — Installateur & Test Rapide",
                ["header_title"] = "TorvaRo Tracker",
                ["header_sub"] = "Configurez le jeton et installez en tant que service (supprimable via Panneau de configuration).",
                ["lbl_api"] = "URL de l'API :",
                ["lbl_token"] = "Jeton d'Organisation :",
                ["lbl_group"] = "Service / Groupe :",
                ["chk_probe"] = "Activer la Sonde Réseau (SNMP / LAN)",
                ["btn_install"] = "Installer le Service + Envoyer",
                ["btn_test"] = "Tester un Envoi",
                ["btn_uninstall"] = "Supprimer",
                ["status_installed"] = "Statut : Installé dans Program Files",
                ["status_not_installed"] = "Statut : Pas encore installé sur cette machine",
                ["status_installing"] = "Installation du service et envoi de l'inventaire...",
                ["status_install_ok"] = "Installé et synchronisé ! Visible dans Programmes et fonctionnalités.",
                ["status_install_fail"] = "Échec de l'installation.",
                ["status_testing"] = "Collecte et envoi de l'inventaire...",
                ["status_test_ok"] = "Envoi terminé ! Vérifiez le tableau de bord web.",
                ["status_uninstalling"] = "Désinstallation lancée.",
                ["err_admin_install"] = "Exécutez en tant qu'Administrateur pour installer le service Windows.",
                ["err_admin_uninstall"] = "Exécutez en tant qu'Administrateur pour désinstaller le service.",
                ["msg_install_ok"] = "TorvaRo Tracker installé avec succès !\nIl peut être supprimé à tout moment via Panneau de configuration -> Programmes et fonctionnalités.",
                ["msg_install_err"] = "Erreur d'installation : {0}",
                ["msg_uninstall_confirm"] = "Voulez-vous supprimer complètement TorvaRo Tracker de cet ordinateur ?",
                ["title_uninstall"] = "Désinstaller {0}",
                ["msg_uninstall_ok"] = "TorvaRo Tracker a été supprimé avec succès.",
                ["msg_uninstall_err"] = "Erreur lors de la désinstallation : {0}",
                ["msg_test_ok"] = "Collecte et envoi terminés ! Consultez les journaux dans :\n{0}"
            },
            ["de"] = new Dictionary<string, string> {
                ["form_title"] = "TorvaRo Tracker — Installer & Schnelltest",
                ["header_title"] = "TorvaRo Tracker",
                ["header_sub"] = "Token konfigurieren und als Dienst installieren (über Systemsteuerung entfernbar).",
                ["lbl_api"] = "API-URL:",
                ["lbl_token"] = "Organisations-Token:",
                ["lbl_group"] = "Abteilung / Gruppe:",
                ["chk_probe"] = "Netzwerk-Sonde aktivieren (SNMP / LAN)",
                ["btn_install"] = "Dienst installieren + Jetzt senden",
                ["btn_test"] = "Einzelversand testen",
                ["btn_uninstall"] = "Entfernen",
                ["status_installed"] = "Status: In Programme installiert",
                ["status_not_installed"] = "Status: Auf diesem PC noch nicht installiert",
                ["status_installing"] = "Dienst wird installiert und Inventar gesendet...",
                ["status_install_ok"] = "Installiert und synchronisiert! Sichtbar unter Programme und Features.",
                ["status_install_fail"] = "Installation fehlgeschlagen.",
                ["status_testing"] = "Inventar wird erfasst und gesendet...",
                ["status_test_ok"] = "Versand abgeschlossen! Web-Dashboard prüfen.",
                ["status_uninstalling"] = "Deinstallation gestartet.",
                ["err_admin_install"] = "Als Administrator ausführen, um den Windows-Dienst zu installieren.",
                ["err_admin_uninstall"] = "Als Administrator ausführen, um den Dienst zu deinstallieren.",
                ["msg_install_ok"] = "TorvaRo Tracker erfolgreich installiert!\nKann jederzeit über Systemsteuerung -> Programme und Features entfernt werden.",
                ["msg_install_err"] = "Installationsfehler: {0}",
                ["msg_uninstall_confirm"] = "Möchten Sie TorvaRo Tracker vollständig von diesem Computer entfernen?",
                ["title_uninstall"] = "{0} deinstallieren",
                ["msg_uninstall_ok"] = "TorvaRo Tracker wurde erfolgreich entfernt.",
                ["msg_uninstall_err"] = "Fehler bei der Deinstallation: {0}",
                ["msg_test_ok"] = "Erfassung und Versand abgeschlossen! Protokolle unter:\n{0}"
            }
        };

        /// <summary>
        /// Holds a lowercase code; the only values the shown code assigns are the result of
        /// DetectLang, a trimmed lowercase key that exists in Dict, or "en".
        /// </summary>
        public static string CurrentLang { get; private set; }

        /// <summary>
        /// Runs once, before the first use of any member of the class; the Dict field initializer
        /// runs before this body, so DetectLang can already query the table.
        /// </summary>
        static AssetI18n() {
            CurrentLang = DetectLang();
        }

        /// <summary>
        /// Returns the two-letter code of the current UI culture when Dict has a table for it and
        /// "en" otherwise, without changing CurrentLang. For example, a pt-BR culture gives "pt",
        /// while an Italian culture gives "it", finds no table, and ends as "en".
        /// </summary>
        public static string DetectLang() {
            try {
                // Lowercases the code so the value stored in CurrentLang is normalized, even
                // though the outer comparer would match any casing.
                string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
                // An empty or unexpected culture code simply fails this check and drops through to
                // the English default.
                if (Dict.ContainsKey(lang)) return lang;
            } catch { }
            // Reached both when the language has no table and when reading the culture threw,
            // because the empty catch swallows any exception.
            return "en";
        }

        /// <summary>
        /// Never throws on bad input: null, blank or unknown codes all reset the language to
        /// English instead of leaving the previous choice in place.
        /// </summary>
        public static void SetLang(string lang) {
            // Trims and lowercases before the lookup, so " DE " is accepted and stored as "de".
            if (!string.IsNullOrWhiteSpace(lang) && Dict.ContainsKey(lang.Trim().ToLowerInvariant())) {
                CurrentLang = lang.Trim().ToLowerInvariant();
            } else {
                // This branch also replaces a previously valid choice, so a call such as
                // SetLang("it") after SetLang("fr") leaves English in effect, not French.
                CurrentLang = "en";
            }
        }

        /// <summary>
        /// Resolves the text in three steps (current language, then English, then the raw key) and
        /// formats it only when arguments are supplied. For example, with English current,
        /// T("msg_install_err", "Access denied") gives "Installation error: Access denied". Calling
        /// T(key, null) binds null to the whole params array, so args is null and no formatting
        /// happens.
        /// </summary>
        public static string T(string key, params object[] args) {
            Dictionary<string, string> cur;
            // Falls back to the English table if CurrentLang does not name a table in Dict.
            if (!Dict.TryGetValue(CurrentLang, out cur)) cur = Dict["en"];

            string txt;
            // A key missing from every table comes back unchanged, so a typo in a key shows up as
            // the key text in the UI rather than as an exception.
            if (!cur.TryGetValue(key, out txt)) {
                // fallback to english if key not found in target language
                if (!Dict["en"].TryGetValue(key, out txt)) txt = key;
            }

            // Skips formatting when there are no arguments, so a text like "Uninstall {0}" is
            // returned with its braces intact.
            if (args != null && args.Length > 0) {
                try {
                    // Throws FormatException when a placeholder index exceeds the argument count
                    // or the braces are malformed, which the empty catch below absorbs.
                    return string.Format(txt, args);
                } catch { }
            }
            // Also returned after a failed format, so the caller gets the template text with its
            // placeholders left in place.
            return txt;
        }
    }
}
