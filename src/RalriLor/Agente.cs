/*
 * The service that `vs-agente servico` runs: the watchdog cycle 60 seconds after the start and then
 * every 10 minutes, on a background thread, until the service stops or Windows shuts down.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace RalriLor {
  sealed class Agente : ServiceBase {
    readonly ManualResetEvent parar = new ManualResetEvent(false);
    Thread linha;

    public Agente() { ServiceName = Programa.NomeServico; CanStop = true; CanShutdown = true; }

    protected override void OnStart(string[] args) { parar.Reset(); linha = new Thread(Trabalhar) { IsBackground = true }; linha.Start(); }
    protected override void OnStop() { Desligar(); }
    protected override void OnShutdown() { Desligar(); }

    void Desligar() { parar.Set(); if (linha != null) linha.Join(TimeSpan.FromSeconds(15)); }

    void Trabalhar() {
      // Um ciclo que falha fica anotado e o próximo vem na hora certa.
      for (TimeSpan espera = TimeSpan.FromSeconds(60); !parar.WaitOne(espera); espera = TimeSpan.FromMinutes(10)) {
        try { Guardiao.Ciclo(false); } catch (Exception e) { Guardiao.L("erro no ciclo: " + e.Message); }
      }
    }
  }
}
