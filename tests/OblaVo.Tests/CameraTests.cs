using System.Buffers.Binary;
using System.Net;
using OblaVo.CameraStandIn;
using OblaVo.Desktop.Services;

namespace OblaVo.Tests;

public sealed class CameraTests
{
    // Each test gets its own loopback address, so the fixed ports (8888, 15740) never clash.
    private static CameraSubstituta NovaCamera()
        => new(new IPAddress([127, 50, (byte)Random.Shared.Next(1, 255), (byte)Random.Shared.Next(1, 255)]), portaHttp: 0);

    [Fact]
    public async Task G1BackendTogglesRecordingPhotographsAndZooms()
    {
        using var camera = NovaCamera();
        await using var router = new OblaVoCameraControlRouter();
        Assert.True(await router.ConectarAsync("DENTALPRO", camera.Ip.ToString()));
        Assert.Equal(BackendCameraOblaVo.G1, router.Backend);
        Assert.Equal("SUBST-1.0", router.Identificacao);
        Assert.False(router.Gravando);

        await router.AlternarGravacaoAsync();
        await router.AtualizarEstadoAsync();
        Assert.True(router.Gravando);
        Assert.True(camera.Gravando);

        await router.FotoAsync();
        Assert.Equal(1, camera.Fotos);
        await router.AjustarZoomAsync(+1);
        Assert.Equal(1.25, router.FatorZoom);
    }

    [Fact]
    public async Task PtpIpRouterStartsAndStopsRecordingAndHearsTheCameraEvent()
    {
        using var camera = NovaCamera();
        await using var router = new OblaVoCameraControlRouter();
        Assert.True(await router.ConectarAsync("POV", camera.Ip.ToString()));
        Assert.Equal(BackendCameraOblaVo.IcatchPtpIp, router.Backend);

        await router.AlternarGravacaoAsync();
        Assert.True(router.Gravando);
        await router.AlternarGravacaoAsync();
        Assert.False(router.Gravando);
        for (var tentativa = 0; tentativa < 50 && !router.Log.ToArray().Any(linha => linha.StartsWith("evento da camera 0x400D")); tentativa++) await Task.Delay(100);
        Assert.Contains(router.Log.ToArray(), linha => linha.StartsWith("evento da camera 0x400D"));
    }

    [Fact]
    public async Task AbsentCameraIsNotConnectedAndCommandsPointToSupport()
    {
        await using var router = new OblaVoCameraControlRouter();
        Assert.False(await router.ConectarAsync("DENTALPRO", "127.49.0.1"));
        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => router.FotoAsync());
        Assert.Contains("envie o diagnostico da camera para o suporte", erro.Message);
    }

    [Fact]
    public async Task PtpIpOpensSessionSetsExposureAndTakesPhoto()
    {
        using var camera = NovaCamera();
        await using var ptp = new OblaVoCameraControlService();
        await ptp.ConectarAsync(camera.Ip.ToString(), 15740);
        Assert.True(ptp.Conectado);

        Assert.Equal(500, await ptp.AjustarExposicaoAsync(+1));
        await ptp.EscreverPropriedadeAsync(OblaVoCameraControlService.PropriedadeExposicao, BitConverter.GetBytes((short)-1000));
        Assert.Equal(-1000, BinaryPrimitives.ReadInt16LittleEndian(await ptp.LerPropriedadeAsync(OblaVoCameraControlService.PropriedadeExposicao)));
        Assert.Equal(-1000, camera.ValorPtp(OblaVoCameraControlService.PropriedadeExposicao));
        await Assert.ThrowsAsync<InvalidOperationException>(() => ptp.EscreverPropriedadeAsync(OblaVoCameraControlService.PropriedadeExposicao, BitConverter.GetBytes((short)5000)));

        await ptp.FotoAsync();
        Assert.Equal(1, camera.Fotos);
    }

    [Fact]
    public void PtpStepFollowsTheCameraList()
    {
        var lista = new DescricaoPropriedadePtp(0x5010, 3, true, 0, 250, 2, null, null, null, [1000, -1000, 0, 500]);
        Assert.Equal(500, OblaVoCameraControlService.ProximoValor(lista, +3));
        Assert.Equal(0, OblaVoCameraControlService.ProximoValor(lista, -1));
        Assert.Equal(1000, OblaVoCameraControlService.ProximoValor(lista with { ValorAtual = 1000 }, +1));
    }

    [Fact]
    public async Task HttpBackendTakesSnapshot()
    {
        using var camera = NovaCamera();
        using var http = new OblaVoCameraHttpControlService();
        Assert.Equal(BackendCameraOblaVo.YizhiHttp, await http.DetectarAsync($"{camera.Ip}:{camera.PortaHttp}"));
        await http.FotoAsync();
        Assert.Equal(1, camera.Fotos);
    }

    [Fact]
    public async Task HttpExposureStepsAndIsConfirmedOnTheCamera()
    {
        using var camera = NovaCamera();
        using var http = new OblaVoCameraHttpControlService();
        await http.DetectarAsync($"{camera.Ip}:{camera.PortaHttp}");

        Assert.Equal(3, await http.AjustarExposicaoAsync(+1));
        Assert.Equal(4, await http.AjustarExposicaoAsync(+1));
        Assert.Equal(4, camera.IndiceEv);

        // Another client moves the EV: the next read shows the camera's value.
        using var outro = new OblaVoCameraHttpControlService();
        await outro.DetectarAsync($"{camera.Ip}:{camera.PortaHttp}");
        Assert.Equal(3, await outro.AjustarExposicaoAsync(-1));
        await http.AtualizarExposicaoAsync();
        Assert.Equal(3, http.ExposicaoAtual);
    }

    [Fact]
    public void HttpExposureIsTheCurrentValueTheCameraReports()
    {
        const string opcoes = "[{\"label\":\"EV 0\",\"value\":0},{\"label\":\"EV +0.5\",\"value\":1}]";
        Assert.Equal(1, OblaVoCameraHttpControlService.InterpretarExposicao($"{{\"ev\":{{\"items\":{opcoes},\"current\":1}}}}")!.Indice);
        Assert.Null(OblaVoCameraHttpControlService.InterpretarExposicao($"{{\"ev\":{{\"items\":{opcoes}}}}}"));
    }

    [Fact]
    public async Task HttpRecordingIsNotFlippedWhenTheCameraDoesNotAnswer()
    {
        var camera = NovaCamera();
        using var http = new OblaVoCameraHttpControlService();
        await http.DetectarAsync($"{camera.Ip}:{camera.PortaHttp}");
        camera.Dispose();

        await Assert.ThrowsAsync<HttpRequestException>(() => http.AlternarGravacaoAsync());
        Assert.Null(http.Gravando);
    }

    [Fact]
    public void G1ReplyIsReadAndBadCrcRefused()
    {
        // Reply to Estado() (Montar(0x00, 0x03)): command 0x00, no error, type 0x03, state "recording".
        byte[] quadro = [CameraG1Protocol.CabecalhoResposta, 7, 0x00, CameraG1Protocol.ErroOk, 0x03, CameraG1Protocol.EstadoGravando, 0];
        quadro[^1] = CameraG1Protocol.CalcularCrc(quadro.AsSpan(0, 6));
        Assert.True(CameraG1Protocol.TentarLerResposta(quadro, out var resposta, out _));
        Assert.Equal(new CameraG1Protocol.RespostaG1(0x00, 0x00, 0x03, [0x11]).Hex, resposta!.Hex);
        Assert.Equal((byte)0x03, resposta.Tipo);
        Assert.True(CameraG1Protocol.LerGravando(resposta));

        quadro[^1] ^= 0x01;
        Assert.False(CameraG1Protocol.TentarLerResposta(quadro, out resposta, out var motivo));
        Assert.Null(resposta);
        Assert.Contains("CRC", motivo);
    }
}
