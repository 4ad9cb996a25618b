/*
 * Opens the program's pages in headless Chromium the way the window's WebView2 does: the address
 * https://preview.local/ is served from src/wwwroot, and the libraries that the build copies there
 * come from node_modules. A stand-in for window.chrome.webview records the posted messages in
 * window.mensagens. The window's page scripts are read from the constants in
 * src/JanelaPrincipal.xaml.cs, so the tests run the same text that the window injects.
 */
import { chromium } from 'playwright-core';
import { mkdtemp, readFile, rm } from 'node:fs/promises';
import { tmpdir } from 'node:os';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

export const raiz = path.resolve(path.dirname(fileURLToPath(import.meta.url)), '..', '..');

const tipos = { '.html': 'text/html', '.js': 'text/javascript', '.css': 'text/css', '.ttf': 'font/ttf' };

const webviewGravador = `
    window.mensagens = [];
    window.chrome = window.chrome || {};
    window.chrome.webview = {
        postMessage: (mensagem) => window.mensagens.push(mensagem),
        postMessageWithAdditionalObjects: (mensagem) => window.mensagens.push(mensagem),
    };`;

function arquivoDoEndereco(endereco) {
    const caminho = decodeURIComponent(new URL(endereco).pathname);
    if (caminho.startsWith('/monaco/vs/'))
        return path.join(raiz, 'node_modules/monaco-editor/min/vs', caminho.slice('/monaco/vs/'.length));
    if (caminho === '/lib/marked.umd.js')
        return path.join(raiz, 'node_modules/marked/lib/marked.umd.js');
    return path.join(raiz, 'src/wwwroot', caminho);
}

/** The C# raw string constants of a source file, with their indentation removed as C# does. */
export async function constantesTexto(arquivo) {
    const fonte = await readFile(path.join(raiz, arquivo), 'utf8');
    const constantes = {};
    for (const [, nome, corpo, recuo] of fonte.matchAll(/const string (\w+) = """\r?\n([\s\S]*?)\r?\n([ \t]*)""";/g))
        constantes[nome] = corpo.split(/\r?\n/).map((linha) => linha.slice(recuo.length)).join('\n');
    return constantes;
}

export async function iniciarNavegador() {
    const perfil = await mkdtemp(path.join(tmpdir(), 'chromium-'));
    const contexto = await chromium.launchPersistentContext(perfil, {
        executablePath: '/usr/bin/chromium',
        headless: true,
        args: ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run',
            '--disable-background-networking', '--disable-component-update', '--disable-sync'],
    });
    await contexto.route('https://preview.local/**', async (rota) => {
        const arquivo = arquivoDoEndereco(rota.request().url());
        try {
            await rota.fulfill({ body: await readFile(arquivo), contentType: tipos[path.extname(arquivo)] });
        } catch {
            await rota.fulfill({ status: 404 });
        }
    });
    await contexto.route('https://arquivo.local/**', (rota) => rota.fulfill({ status: 404 }));
    return {
        contexto,
        fechar: async () => {
            await contexto.close();
            await rm(perfil, { recursive: true, force: true });
        },
    };
}

/** A new tab on the page, with the webview stand-in and then the given scripts run before it loads. */
export async function abrirPagina(contexto, pagina, scripts = []) {
    const aba = await contexto.newPage();
    await aba.addInitScript(webviewGravador);
    for (const script of scripts)
        await aba.addInitScript(script);
    await aba.goto(`https://preview.local/${pagina}`);
    return aba;
}
