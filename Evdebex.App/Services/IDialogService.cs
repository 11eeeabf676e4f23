using System.Windows;

namespace Evdebex.App.Services;

/// Qué severidad pide el llamador.
public enum DialogKind { Info, Warning, Danger }

/// El único punto del que sale un cuadro de diálogo.
public interface IDialogService
{
    /// True si el usuario confirma, false si cancela o cierra con la X.
    bool Show(DialogRequest request);
}
