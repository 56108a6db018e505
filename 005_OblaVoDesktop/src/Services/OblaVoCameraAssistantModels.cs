using System;

namespace OblaVo.Desktop.Services;

/// <summary>
/// O que o paciente menos quer ao sentar na cadeira é mexer em Wi-Fi. Estas etapas
/// existem para o programa resolver sozinho a rede da câmera: o operador só escolhe
/// POV ou dentalPRO e o resto acontece em segundo plano.
/// </summary>
public enum EtapaCameraOblaVo
{
    /// <summary>O operador ainda não escolheu uma câmera nas configurações.</summary>
    SemCameraConfigurada,
    /// <summary>O computador não está na rede da câmera: o programa procura e conecta sozinho.</summary>
    ProcurandoARede,
    /// <summary>A rede da câmera não apareceu: a câmera precisa ser ligada.</summary>
    LigarACamera,
    /// <summary>A rede da câmera foi achada e o programa está entrando nela.</summary>
    Conectando,
    /// <summary>Estou conectado na rede da câmera e conferindo se o vídeo responde.</summary>
    TestandoOVideo,
    /// <summary>A câmera respondeu e o vídeo está pronto para usar.</summary>
    Pronta,
}

/// <summary>
/// O que a janela de câmeras mostra, em português simples de consultório.
/// </summary>
public sealed record EstadoCameraAssistente(
    EtapaCameraOblaVo Etapa,
    string Titulo,
    string Orientacao,
    string Detalhe,
    string Modelo,
    string RedeEsperada,
    bool Tentando,
    DateTime AtualizadoEm);
