namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>
    /// Janela da composição do IME: bloqueia o submit enquanto há texto em composição
    /// e no frame da última mudança e no seguinte, para o Enter que confirma a
    /// composição não virar também um submit.
    /// </summary>
    internal sealed class ImeCompositionGuard
    {
        private bool _active;
        private int _lastChange = int.MinValue;   // nunca houve um: o guard abre

        /// <param name="active">IME.compositionString.Length > 0 neste frame.</param>
        /// <param name="frame">Time.frameCount deste push.</param>
        public void Changed(bool active, int frame)
        {
            // A composition that ends on frame 100 blocks submits on frames 100 and 101; frame 102
            // passes.
            if (active || _active) _lastChange = frame;   // encerrar a composição também é mudança
            _active = active;
        }

        /// <param name="frame">Time.frameCount do submit que está chegando.</param>
        public bool Blocks(int frame)
            => _active || (_lastChange != int.MinValue && frame <= _lastChange + 1);

        /// <summary>Janela fechou: o próximo uso começa sem histórico.</summary>
        public void Reset()
        {
            // Clears both fields, so an old change cannot block the next window.
            _active = false;
            _lastChange = int.MinValue;
        }
    }
}
