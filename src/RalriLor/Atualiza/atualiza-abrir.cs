/*
 * Starts the installed program, giving a pending version a trial first. Under the install lock,
 * Abrir starts the pending version with an environment variable that names a fresh confirma- file,
 * then waits. The program calls Confirmar, which writes that file. A confirmed trial becomes
 * Atual, and the old version is kept as Anterior. A failed, late or missing confirmation rejects
 * the version for good, and the current version starts instead. If Atual fails the check, Anterior
 * takes its place. With neither intact, Abrir throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RalriLor.Atualiza
{
    public sealed class Abertura
    {
        public Process Processo;
        public string Versao = "";
        // Nova que foi testada e não valeu, com o motivo.
        public string Recusada = "";
        public string Motivo = "";
    }

    // Abre a versão instalada, testando antes a nova quando houver.
    public static class Ligador
    {
        // Apontado ao abrir a versão de teste; a versão em uso não recebe isto.
        public const string VariavelConfirmar = "VS_ATUALIZA_CONFIRMAR";
        // Quantas vezes a mesma nova pode ser tentada antes de ser retirada.
        public const int MaximoTentativas = 2;

        // Chamado pelo programa assim que abre de vez: confirma a versão que
        // esteja em teste. Sem variável, não faz nada.
        public static void Confirmar()
        {
            // Removing the variable from this process right after reading it keeps processes that
            // this program starts later from inheriting it.
            string arquivo = Environment.GetEnvironmentVariable(VariavelConfirmar);
            if (String.IsNullOrEmpty(arquivo)) return;
            Environment.SetEnvironmentVariable(VariavelConfirmar, null);
            try { File.WriteAllText(arquivo, "ok"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // Acha a versão a abrir e abre o processo com o nome do confirma.
        // Quando a nova não confirma, retira a nova e segue com a atual.
        public static Abertura Abrir(Instalacao i, string programa, string argumentos, TimeSpan prazo)
        {
            // Only a bare name that passes Manifesto.NomeValido and ends in .exe is accepted,
            // because it is joined to a version folder.
            if (!Manifesto.NomeValido(programa) || !programa.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new Recusado("Programa inválido.");
            using (i.Travar()) {
                Estado e = i.Carregar();
                Abertura ab = new Abertura();
                if (e.Nova != "") {
                    string nova = e.Nova;
                    if (!i.Integra(nova)) {
                        // Não confere mais com o pacote assinado.
                        ab.Recusada = nova; ab.Motivo = "arquivos diferentes dos assinados";
                        e.Nova = ""; e.Tentativas = 0; e.Gravar(i.Pasta);
                        i.Limpar(e);
                    }
                    else {
                        string motivo = "não confirmou nas tentativas anteriores";
                        // Tentativas is saved before the launch, so a launcher killed during the
                        // wait still counts. Example: killed twice, the third Abrir sees 2 and
                        // rejects the version without starting it.
                        if (e.Tentativas < MaximoTentativas) {
                            e.Tentativas++;
                            e.Gravar(i.Pasta);
                            string confirma = Path.Combine(i.Pasta, "confirma-" + Guid.NewGuid().ToString("N"));
                            Process p = Iniciar(i, nova, programa, argumentos, confirma);
                            motivo = p == null ? "não abriu" : Esperar(p, confirma, prazo);
                            if (motivo == null) {
                                // Confirmou: a velha some, a nova é a que vale.
                                e.Anterior = e.Atual; e.Atual = nova; e.Nova = ""; e.Tentativas = 0;
                                e.Gravar(i.Pasta);
                                i.Limpar(e);
                                // The trial process keeps running and is returned as the open
                                // program, so it is not started a second time.
                                ab.Versao = nova; ab.Processo = p;
                                return ab;
                            }
                            if (p != null) p.Dispose();
                        }
                        ab.Recusada = nova; ab.Motivo = motivo;
                        e.Nova = ""; e.Tentativas = 0;   // De novo nunca: precisa de versão nova.
                        i.Recusar(e, nova);
                    }
                }
                // Recusar has already saved the state after a failed trial, so this check sees
                // Atual as it now stands.
                if (e.Atual == "" || !i.Integra(e.Atual)) {
                    if (e.Anterior == "" || !i.Integra(e.Anterior))
                        throw new Recusado("Nenhuma versão íntegra nesta máquina: é preciso instalar de novo.");
                    ab.Recusada = e.Atual; ab.Motivo = "arquivos diferentes dos assinados";
                    e.Atual = e.Anterior; e.Anterior = "";
                    e.Gravar(i.Pasta);
                    i.Limpar(e);
                }
                ab.Versao = e.Atual;
                // A null confirma removes the variable, so the version in use never inherits it.
                ab.Processo = Iniciar(i, e.Atual, programa, argumentos, null);
                if (ab.Processo == null) throw new Recusado("Não consegui abrir a versão " + e.Atual + ".");
                return ab;
            }
        }

        static Process Iniciar(Instalacao i, string versao, string programa, string argumentos, string confirma)
        {
            string exe = Path.Combine(i.PastaDa(versao), programa);
            // A missing executable counts as not opened and does not throw.
            if (!File.Exists(exe)) return null;
            ProcessStartInfo si = new ProcessStartInfo(exe, argumentos ?? "");
            si.UseShellExecute = false;
            si.WorkingDirectory = i.PastaDa(versao);
            // Só a versão em teste recebe a variável do confirma.
            if (confirma != null) si.EnvironmentVariables[VariavelConfirmar] = confirma;
            else si.EnvironmentVariables.Remove(VariavelConfirmar);
            try { return Process.Start(si); }
            catch (System.ComponentModel.Win32Exception) { return null; }
        }

        // Nulo se abriu e confirmou; senão, por que foi dada por ruim.
        static string Esperar(Process p, string confirma, TimeSpan prazo)
        {
            Stopwatch relogio = Stopwatch.StartNew();
            while (true) {
                // Polls every 100 ms. After an exit, the file is checked once more, because the
                // program may write it just before it exits.
                if (File.Exists(confirma)) return null;
                if (p.HasExited) {
                    if (!File.Exists(confirma)) return "fechou sem confirmar";
                    return null;
                }
                if (relogio.Elapsed >= prazo) break;
                Thread.Sleep(100);
            }
            // At the deadline the process is killed and given up to 10 s to exit. A confirmation
            // found only then is still rejected as late.
            try { p.Kill(); p.WaitForExit(10000); }
            catch (InvalidOperationException) { }     // Saiu enquanto isso.
            catch (System.ComponentModel.Win32Exception) { }
            if (!File.Exists(confirma)) return "não confirmou no prazo";
            return "confirmou tarde demais";
        }
    }
}
