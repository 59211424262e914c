/*
 * Keeps each version in its own folder under versoes, and keeps a state record that names the
 * current version, the previous one and the one waiting for a trial, along with the rejected
 * versions and the trial count. Every public change follows the same order: take Travar, call
 * Carregar, edit the state, call Gravar, then call Limpar, so two processes never interleave
 * writes. Receber copies a package into a fresh recebendo- folder and checks it again there. It
 * then moves the folder into place in one step. Voltar and Recusar add a version to the rejected
 * list, and Limpar then deletes every version folder the state no longer names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RalriLor.Atualiza
{
    // A instalação: onde fica, qual chave confere os pacotes e qual produto é o dele.
    public sealed class Instalacao
    {
        /// <summary>
        /// GetFullPath makes this absolute, so later path joins don't depend on the working
        /// directory.
        /// </summary>
        public readonly string Pasta;
        public readonly string ChavePublica;
        public readonly string Produto;
        /// <summary>
        /// Travar retries every 100 ms until this much time has passed, then throws Recusado.
        /// </summary>
        public TimeSpan EsperaTrava = TimeSpan.FromSeconds(90);

        public Instalacao(string pasta, string chavePublica, string produto)
        {
            Pasta = Path.GetFullPath(pasta);
            ChavePublica = chavePublica;
            Produto = produto;
        }

        /// <summary>
        /// Example: with Pasta C:\App and version 1.2.0, this gives C:\App\versoes\1.2.0. The
        /// version string is used as a folder name as it stands.
        /// </summary>
        public string PastaDa(string versao) { return Path.Combine(Path.Combine(Pasta, "versoes"), versao); }

        // Quem muda o estado do disco anda por turno.
        public IDisposable Travar()
        {
            Directory.CreateDirectory(Pasta);
            Stopwatch espera = Stopwatch.StartNew();
            while (true) {
                // The open handle is the lock. FileShare.None makes any other open fail with
                // IOException until the returned stream is disposed.
                try { return new FileStream(Path.Combine(Pasta, ".trava"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) {
                    if (espera.Elapsed >= EsperaTrava) throw new Recusado("Outra atualização está em andamento.");
                    Thread.Sleep(100);
                }
            }
        }

        // A pasta da versão ainda confere com o pacote assinado.
        public bool Integra(string versao)
        {
            if (!Versoes.Valida(versao)) return false;
            // This is true only when the signed check accepts the folder and reports the same
            // version as the folder name. A Recusado counts as not intact.
            try { return Pacote.Conferir(PastaDa(versao), ChavePublica, Produto).Versao == versao; }
            catch (Recusado) { return false; }
        }

        public Estado Carregar()
        {
            Estado e = Estado.Ler(Pasta);
            if (e.Atual != "") return e;
            // Sem versão atual gravada: fica a primeira íntegra, na ordem das versões.
            string versoes = Path.Combine(Pasta, "versoes");
            if (!Directory.Exists(versoes)) return e;
            List<string> candidatas = new List<string>();
            foreach (string d in Directory.GetDirectories(versoes)) {
                string v = Path.GetFileName(d);
                if (Versoes.Valida(v) && !e.Recusadas.Contains(v)) candidatas.Add(v);
            }
            // The first intact version in Versoes.Comparar order becomes Atual. This choice stays
            // in memory until a caller runs Gravar.
            candidatas.Sort(Versoes.Comparar);
            foreach (string v in candidatas)
                if (Integra(v)) { e.Atual = v; break; }
            return e;
        }

        // Guarda um pacote vindo de fora. Confere tudo antes de dar por certo e
        // troca a pasta de uma vez.
        public string Receber(string pacote)
        {
            using (Travar()) {
                Estado e = Carregar();
                // This first check reads the source to learn the version and reject it before
                // anything is copied. The copy is checked again because the source can change in
                // between.
                string versao = Pacote.LerAssinado(pacote, ChavePublica, Produto).Versao;
                PodeEntrar(e, versao);
                // Receiving the pending version again, while its folder still passes the check,
                // changes nothing.
                if (versao == e.Nova && Integra(versao)) return versao;
                // The unique name keeps two attempts apart, and the recebendo- prefix lets Limpar
                // remove what an interrupted receipt left behind.
                string sala = Path.Combine(Pasta, "recebendo-" + Guid.NewGuid().ToString("N"));
                try {
                    try {
                        Directory.CreateDirectory(sala);
                        Copiar(pacote, sala, "manifesto.txt");
                        Copiar(pacote, sala, "manifesto.sig");
                        Manifesto m = Pacote.LerAssinado(sala, ChavePublica, Produto);
                        if (m.Versao != versao) throw new Recusado("O pacote mudou durante a cópia.");
                        // Only the files listed in the signed manifest are copied, so anything
                        // else in the source folder stays behind.
                        foreach (Arquivo f in m.Arquivos) Copiar(pacote, sala, f.Nome);
                        Pacote.Conferir(sala, ChavePublica, Produto);
                        Directory.CreateDirectory(Path.Combine(Pasta, "versoes"));
                        if (Directory.Exists(PastaDa(versao))) Directory.Delete(PastaDa(versao), true);
                        // Any old folder for the same version is deleted first because
                        // Directory.Move fails when the target exists. After the move, the finally
                        // block finds no folder left to delete.
                        Directory.Move(sala, PastaDa(versao));
                    }
                    catch (IOException) { throw new Recusado("Não consegui copiar o pacote."); }
                    catch (UnauthorizedAccessException) { throw new Recusado("Sem permissão para instalar o pacote."); }
                }
                finally { Apagar(sala); }
                // With nothing installed, or when repairing the current version, the package
                // becomes current at once. Otherwise it waits as Nova for a trial, with Tentativas
                // set back to zero.
                if (e.Atual == "" || e.Atual == versao) e.Atual = versao;
                else { e.Nova = versao; e.Tentativas = 0; }
                e.Gravar(Pasta);
                Limpar(e);
                return versao;
            }
        }

        /// <summary>
        /// Throws Recusado if the version was rejected before, is not newer than Atual, or is older
        /// than Nova. Atual itself passes when its folder fails the check, which allows a repair.
        /// Example: with Atual 1.2 and Nova 1.4, 1.3 is refused and 1.4 is accepted.
        /// </summary>
        void PodeEntrar(Estado e, string versao)
        {
            if (e.Recusadas.Contains(versao))
                throw new Recusado("A versão " + versao + " já falhou ou foi retirada nesta máquina; é preciso uma versão nova.");
            if (versao == e.Atual && !Integra(versao)) return;
            if (e.Atual != "" && Versoes.Comparar(versao, e.Atual) <= 0)
                throw new Recusado("A versão " + versao + " não é mais nova que a instalada (" + e.Atual + ").");
            if (e.Nova != "" && Versoes.Comparar(versao, e.Nova) < 0)
                throw new Recusado("Já há uma versão mais nova esperando (" + e.Nova + ").");
        }

        static void Copiar(string de, string para, string nome)
        {
            string origem = Path.Combine(de, nome);
            if (!File.Exists(origem)) throw new Recusado("Pacote incompleto: falta " + nome + ".");
            // The limit is 200 MiB per file, 209,715,200 bytes, checked before the copy starts.
            if (new FileInfo(origem).Length > Manifesto.MaximoTamanho)
                throw new Recusado("Arquivo grande demais: " + nome + ".");
            File.Copy(origem, Path.Combine(para, nome));
        }

        // A nova não funciona: tira de cena. A que estava entra de volta.
        public bool Voltar()
        {
            using (Travar()) {
                Estado e = Carregar();
                // A pending version is dropped first and Atual stays as it is. Only with nothing
                // pending does Atual fall back to an intact Anterior; without one, this returns
                // false.
                if (e.Nova != "") {
                    string recusada = e.Nova; e.Nova = ""; e.Tentativas = 0;
                    Recusar(e, recusada);
                    return true;
                }
                if (e.Anterior == "" || !Integra(e.Anterior)) return false;
                string falha = e.Atual;
                e.Atual = e.Anterior; e.Anterior = "";
                Recusar(e, falha);
                return true;
            }
        }

        internal void Recusar(Estado e, string versao)
        {
            // Adding the same version twice keeps a single entry. Limpar then deletes the rejected
            // folder.
            if (versao != "" && !e.Recusadas.Contains(versao)) e.Recusadas.Add(versao);
            e.Gravar(Pasta);
            Limpar(e);
        }

        internal void Limpar(Estado e)
        {
            string versoes = Path.Combine(Pasta, "versoes");
            if (Directory.Exists(versoes))
                foreach (string d in Directory.GetDirectories(versoes)) {
                    string v = Path.GetFileName(d);
                    // Folders whose names are not valid versions are never touched.
                    if (Versoes.Valida(v) && v != e.Atual && v != e.Anterior && v != e.Nova) Apagar(d);
                }
            foreach (string d in Directory.GetDirectories(Pasta, "recebendo-*")) Apagar(d);
            foreach (string f in Directory.GetFiles(Pasta, "confirma-*"))
                try { File.Delete(f); } catch (Exception) { }
        }

        static void Apagar(string pasta)
        {
            // Errors are ignored, so a folder still in use stays until a later Limpar.
            try { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
