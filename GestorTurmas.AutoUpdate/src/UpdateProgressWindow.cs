/*
 * Shows a fixed-size window that follows an update through five ordered phases and then a final
 * "complete" state, a failure state, or the outcome of a recovery attempt. Work running off the UI
 * thread should reach the window through Post, which queues each change onto the UI thread.
 * SetStage redraws the headings, step list and progress bar from the phase's position in Phases.
 * Fail switches to an error view that can offer a recovery action, whose result is then reported
 * by RecoveryFailed or Recovered. The shared mayClose flag decides whether a user close is
 * allowed, and CloseSoon and EndPreview set it before closing.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Janela que acompanha as etapas da atualização.
/// </summary>
internal sealed class UpdateProgressWindow : Form {
    /// <summary>
    /// Phases, StepNames and the stageTitles and details arrays in SetStage are matched by
    /// position, so adding a phase needs an entry in each or SetStage will index past an array.
    /// </summary>
    internal static readonly string[] Phases = { "validating", "waiting", "installing", "verifying", "reopening" };
    private static readonly string[] StepNames = { "Conferir o pacote", "Fechar o Gestor com segurança", "Instalar a nova versão", "Conferir a instalação", "Reabrir o Gestor" };
    private readonly Label title = new Label();
    private readonly Label versionLabel = new Label();
    private readonly Label stageLabel = new Label();
    private readonly Label detail = new Label();
    private readonly Label note = new Label();
    private readonly Label[] steps = new Label[Phases.Length];
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button close = new Button();
    private readonly Button reopen = new Button();
    private readonly bool preview;
    /// <summary>
    /// While false, the FormClosing handler cancels user closes; Close() called from code is also
    /// reported as UserClosing, so every path that closes the window sets this first.
    /// </summary>
    private bool mayClose;
    /// <summary>
    /// In high-contrast mode the four colours fall back to system colours; otherwise fixed RGB
    /// values are used.
    /// </summary>
    private readonly Color ink = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(27, 43, 64);
    private readonly Color muted = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(91, 106, 126);
    private readonly Color accent = SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(23, 89, 189);
    private readonly Color danger = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(164, 30, 58);

    internal UpdateProgressWindow(bool isPreview) {
        preview = isPreview;
        Text = preview ? "Gestor de turmas · prévia fictícia de atualização" : "Gestor de turmas · atualização";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(600, 500);
        Font = new Font("Segoe UI", 10F);
        BackColor = SystemColors.Window;
        ForeColor = ink;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        // If the icon cannot be extracted, the exception is ignored and the form keeps its default
        // icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Label eyebrow = new Label { Text = "GESTOR DE TURMAS", Location = new Point(26, 22), Size = new Size(548, 20), ForeColor = accent, Font = new Font(Font, FontStyle.Bold) };
        Controls.Add(eyebrow);
        title.Location = new Point(26, 50); title.Size = new Size(548, 34); title.Font = new Font("Segoe UI", 19F, FontStyle.Bold);
        Controls.Add(title);
        versionLabel.Location = new Point(26, 90); versionLabel.Size = new Size(548, 23); versionLabel.ForeColor = muted;
        Controls.Add(versionLabel);
        stageLabel.Location = new Point(26, 128); stageLabel.Size = new Size(548, 27); stageLabel.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        Controls.Add(stageLabel);
        detail.Location = new Point(26, 163); detail.Size = new Size(548, 44); detail.ForeColor = muted;
        Controls.Add(detail);
        progress.Location = new Point(26, 218); progress.Size = new Size(548, 8);
        progress.Style = ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed = 30;
        progress.AccessibleName = "Atualização em andamento; duração variável";
        Controls.Add(progress);
        // Rows are 27 px apart from y=244, so with five phases the last row spans 352–375, just
        // above the note at 391.
        for (int i = 0; i < steps.Length; i++) {
            steps[i] = new Label { Location = new Point(34, 244 + i * 27), Size = new Size(530, 23), ForeColor = muted };
            Controls.Add(steps[i]);
        }
        note.Location = new Point(26, 391); note.Size = new Size(548, 38); note.ForeColor = muted;
        note.Font = new Font("Segoe UI", 9F);
        Controls.Add(note);
        close.Text = "Fechar"; close.Location = new Point(454, 438); close.Size = new Size(120, 36); close.FlatStyle = FlatStyle.Flat; close.Visible = false;
        close.Click += (s, e) => Close(); Controls.Add(close);
        reopen.Text = "Abrir Gestor"; reopen.Location = new Point(298, 438); reopen.Size = new Size(146, 36); reopen.FlatStyle = FlatStyle.Flat; reopen.Visible = false;
        reopen.BackColor = accent; reopen.ForeColor = SystemColors.HighlightText; Controls.Add(reopen);
        // Only user-initiated closes are cancelled; closes for other reasons, such as a Windows
        // shutdown, go through.
        FormClosing += (s, e) => { if (!mayClose && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
        // An empty version selects the "Preparando uma atualização segura." text until a caller
        // supplies one.
        SetStage("validating", "");
        // A preview can be closed from the start; otherwise closing is blocked until Fail,
        // RecoveryFailed, CloseSoon or EndPreview allows it.
        if (preview) { mayClose = true; ControlBox = true; close.Visible = true; close.Text = "Fechar prévia"; }
    }

    internal void Post(Action action) {
        // Actions posted before the handle exists or after disposal are silently dropped; the
        // disposal check is repeated on the UI thread because the window may close while the
        // delegate is queued.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) action(); });
    }

    internal void SetStage(string phase, string version) {
        int phaseIndex = Array.IndexOf(Phases, phase);
        // "complete" is not in Phases and gets index -1, so every later use of phaseIndex is
        // guarded by a check for "complete".
        if (phaseIndex < 0 && phase != "complete") throw new ArgumentException("unknown_stage");
        title.Text = phase == "complete" ? "Gestor atualizado" : "Atualizando o Gestor";
        versionLabel.Text = string.IsNullOrEmpty(version) ? "Preparando uma atualização segura." : "Versão " + version + " · seus dados permanecem neste computador";
        string[] stageTitles = { "Conferindo o pacote", "Aguardando o fechamento do Gestor", "Instalando a nova versão", "Conferindo o resultado", "Reabrindo o Gestor" };
        string[] details = {
            "Estamos verificando os arquivos recebidos e o backup preparado antes da atualização.",
            "Conclua o trabalho em outras janelas do Gestor e feche-as. Aguardaremos até 5 minutos, sem fechar nada à força.",
            "A instalação pode levar alguns instantes. Mantenha o computador ligado.",
            "Estamos conferindo a versão instalada, os arquivos do aplicativo e a preservação dos dados.",
            "A instalação foi conferida. Aguarde a janela do Gestor aparecer."
        };
        stageLabel.ForeColor = accent;
        stageLabel.Text = phase == "complete" ? "Tudo pronto" : stageTitles[phaseIndex];
        detail.Text = phase == "complete" ? "Os arquivos foram conferidos e a janela do Gestor já está aberta." : details[phaseIndex];
        for (int index = 0; index < steps.Length; index++) {
            // For "installing" (index 2), steps 1 and 2 get "✓", step 3 gets "›" in bold, and
            // steps 4 and 5 show their numbers in the muted colour.
            bool done = phase == "complete" || index < phaseIndex;
            bool current = index == phaseIndex && phase != "complete";
            steps[index].Text = (done ? "✓  " : (current ? "›  " : (index + 1) + "  ")) + StepNames[index];
            steps[index].ForeColor = done || current ? accent : muted;
            steps[index].Font = new Font("Segoe UI", 10F, current ? FontStyle.Bold : FontStyle.Regular);
        }
        progress.Style = phase == "complete" ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
        // With the default 0–100 range, this fills the bar once it stops being a marquee.
        if (phase == "complete") progress.Value = 100;
        // For example, "waiting" has index 1 and reads "Etapa 2 de 5; duração variável".
        progress.AccessibleName = phase == "complete" ? "Atualização concluída" : "Etapa " + (phaseIndex + 1) + " de " + Phases.Length + "; duração variável";
        // In a preview, the demonstration note replaces both the in-progress and the completion
        // notes.
        note.Text = preview ? "DEMONSTRAÇÃO VISUAL · nenhum programa será instalado." : (phase == "complete" ? "Você já pode continuar seu trabalho." : "O progresso acompanha etapas reais. O Gestor reabrirá automaticamente.");
    }

    /// <summary>
    /// Allows closing, shows the message and makes the close button the default; the reopen button
    /// appears only when a recovery action is given.
    /// </summary>
    internal void Fail(string message, Action recover) {
        mayClose = true; ControlBox = true;
        title.Text = "Atualização interrompida";
        stageLabel.Text = "Confira antes de tentar novamente";
        stageLabel.ForeColor = danger;
        detail.Text = message;
        progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
        progress.AccessibleName = "Atualização interrompida";
        note.Text = preview ? "DEMONSTRAÇÃO VISUAL · nenhum programa será instalado." : "Esta janela não repetirá a instalação automaticamente.";
        close.Visible = true; AcceptButton = close;
        if (recover != null) {
            reopen.Visible = true;
            // Clicking locks the window again, disabling both buttons and blocking close, before
            // running recover; RecoveryFailed or Recovered then reports the outcome.
            reopen.Click += (s, e) => {
                reopen.Enabled = false;
                close.Enabled = false;
                mayClose = false;
                ControlBox = false;
                recover();
            };
        }
    }

    /// <summary>
    /// Undoes the lock set by the reopen click: closing is allowed again, the close button is
    /// re-enabled and reopen is hidden.
    /// </summary>
    internal void RecoveryFailed() {
        mayClose = true; ControlBox = true; close.Enabled = true;
        reopen.Visible = false;
        stageLabel.Text = "Não foi possível confirmar a abertura";
        detail.Text = "Feche esta janela e abra o Gestor pelo atalho quando ele estiver disponível.";
    }

    internal void Recovered() {
        title.Text = "Gestor reaberto";
        stageLabel.Text = "Seu aplicativo está disponível"; detail.Text = "Você pode continuar usando a versão instalada e tentar atualizar mais tarde.";
        // The buttons stay disabled here because CloseSoon closes the window by itself.
        progress.Style = ProgressBarStyle.Continuous; progress.Value = 0; CloseSoon();
    }

    internal void AlreadyRunning() {
        title.Text = "Atualização já iniciada";
        stageLabel.Text = "Outra janela está cuidando da atualização"; detail.Text = "Acompanhe o progresso na outra janela do Gestor.";
        CloseSoon();
    }

    /// <summary>
    /// The Windows Forms timer ticks on the UI thread and is stopped and disposed on its first
    /// tick, so Close runs once, about 900 ms later.
    /// </summary>
    internal void CloseSoon() {
        mayClose = true;
        Timer timer = new Timer { Interval = 900 };
        timer.Tick += delegate { timer.Stop(); timer.Dispose(); Close(); };
        timer.Start();
    }

    /// <summary>
    /// Closes a preview immediately, with no delay.
    /// </summary>
    internal void EndPreview() { mayClose = true; Close(); }
}
