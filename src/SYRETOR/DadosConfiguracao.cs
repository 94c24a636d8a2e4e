using System;
using System.Collections.Generic;

namespace SYRETOR
{
    /// <summary>The config.json shape: the active profile's keys and theme, and every profile.</summary>
    public sealed class DadosConfiguracao
    {
        public string[]? Botoes { get; set; }
        public string? Tema { get; set; }
        public string? PerfilAtivo { get; set; }
        public Dictionary<string, DadosPerfil>? Perfis { get; set; }
    }

    public sealed class DadosPerfil
    {
        public string[]? Botoes { get; set; }
        public string? Tema { get; set; }
        public IntegrationAction[]? Acoes { get; set; }
    }

    /// <summary>One step of a multi action: Kind "ACTION" (Action or Integration) or "DELAY".</summary>
    public sealed class MultiActionStep
    {
        public string Kind { get; set; } = "ACTION";
        public string Action { get; set; } = "";
        public IntegrationAction? Integration { get; set; }
        public double DelaySeconds { get; set; }
        public string Description { get; set; } = "";
    }

    /// <summary>A top-level window that the application control action can act on.</summary>
    public sealed class AppControlWindowTarget
    {
        public IntPtr Hwnd { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; } = "";
        public string ExecutablePath { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string FileDescription { get; set; } = "";
        public string AppUserModelId { get; set; } = "";
        public string Title { get; set; } = "";
    }
}
