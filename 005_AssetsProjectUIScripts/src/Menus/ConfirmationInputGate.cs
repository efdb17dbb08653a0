namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>
    /// Trava de entrada do modal: ao abrir, a tecla ou botão que o abriu ainda pode estar
    /// pressionado; o modal só aceita confirmar/cancelar depois de ver tudo solto uma vez.
    /// </summary>
    internal sealed class ConfirmationInputGate
    {
        private int _releasedFrame = int.MaxValue;   // nenhuma soltura vista: a trava fecha

        /// <summary>Modal abriu: espera de novo que tudo seja solto.</summary>
        public void Begin() => _releasedFrame = int.MaxValue;

        /// <param name="pressed">Alguma tecla de confirmar/cancelar está pressionada neste frame.</param>
        /// <param name="frame">Time.frameCount desta leitura.</param>
        public void Observe(bool pressed, int frame)
        {
            if (!pressed && _releasedFrame == int.MaxValue) _releasedFrame = frame;
        }

        /// <param name="frame">Time.frameCount da entrada que está chegando.</param>
        public bool Allows(int frame) => frame >= _releasedFrame;
    }
}
