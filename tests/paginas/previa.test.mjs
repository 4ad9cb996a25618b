/*
 * The preview page as the window drives it: with ScriptMonitorarEventos, ScriptIdiomaPrevia and
 * ScriptImagensPrevia injected before it loads, as IniciarWebViewsAsync does, renderContent by
 * document type, ajustarImagens, aplicarIdioma with the object that AplicarIdiomaPreviewAsync
 * builds, and the messages that the page's events post to the window.
 */
import { after, before, test } from 'node:test';
import assert from 'node:assert/strict';
import { readFile } from 'node:fs/promises';
import path from 'node:path';
import { abrirPagina, constantesTexto, iniciarNavegador, raiz } from './navegador.mjs';

const PAGINA = 'preview-md-json-xml.html';
let navegador;
let scripts;

before(async () => {
    navegador = await iniciarNavegador();
    const constantes = await constantesTexto('src/JanelaPrincipal.xaml.cs');
    scripts = [constantes.ScriptMonitorarEventos, constantes.ScriptIdiomaPrevia, constantes.ScriptImagensPrevia];
});

after(() => navegador.fechar());

const abrir = () => abrirPagina(navegador.contexto, PAGINA, scripts);

/** The keys of the texts object that AplicarIdiomaPreviewAsync sends, constants resolved. */
async function chavesDosTextosDaPrevia() {
    const fonte = await readFile(path.join(raiz, 'src/JanelaPrincipal.Auxiliares.cs'), 'utf8');
    const janela = await readFile(path.join(raiz, 'src/JanelaPrincipal.xaml.cs'), 'utf8');
    const metodo = /AplicarIdiomaPreviewAsync\(\)[\s\S]*?\};/.exec(fonte)[0];
    return Array.from(metodo.matchAll(/\[(?:"(\w+)"|(\w+))\] = /g), ([, literal, constante]) =>
        literal ?? new RegExp(`const string ${constante} = "(\\w+)"`).exec(janela)[1]);
}

test('Markdown is rendered with its table and code, and relative and C:\\ images come from arquivo.local', async () => {
    const aba = await abrir();
    const resultado = await aba.evaluate(() => {
        renderContent('# Notas\n\n| a | b |\n|---|---|\n| 1 | 2 |\n\n```js\nlet x = 1;\n```\n\n![foto](img/foto%201.png) ![x](C:\\fotos\\x.png)', 'notas.md');
        ajustarImagens('https://arquivo.local/C%3A/docs/');
        return {
            titulo: document.querySelector('#content h1')?.textContent,
            celulas: Array.from(document.querySelectorAll('#content td'), (td) => td.textContent),
            codigo: document.querySelector('#content pre code')?.textContent,
            botaoCopiar: document.querySelectorAll('#content pre .code-copy').length,
            imagens: Array.from(document.querySelectorAll('#content img'), (img) => img.src),
            nome: document.getElementById('docName').textContent,
            dropzoneOculta: document.getElementById('dropzone').hidden,
            papelVisivel: !document.getElementById('paperWrap').hidden,
        };
    });
    assert.deepEqual(resultado, {
        titulo: 'Notas',
        celulas: ['1', '2'],
        codigo: 'let x = 1;\n',
        botaoCopiar: 1,
        imagens: ['https://arquivo.local/C%3A/docs/img/foto%201.png', 'https://arquivo.local/C%3A/fotos/x.png'],
        nome: 'notas.md',
        dropzoneOculta: true,
        papelVisivel: true,
    });
});

test('JSON and XML are indented, and what does not parse is shown as its text', async () => {
    const aba = await abrir();
    const mostrar = (texto, nome) => aba.evaluate(([t, n]) => {
        renderContent(t, n);
        return document.querySelector('#content pre code').textContent;
    }, [texto, nome]);
    assert.equal(await mostrar('{"a":1,"b":[true]}', 'dados.json'), '{\n  "a": 1,\n  "b": [\n    true\n  ]\n}');
    assert.equal(await mostrar('{"a":', 'dados.json'), '{"a":');
    assert.equal(await mostrar('<a x="1"><b>t</b><c/></a>', 'dados.xml'), '<a x="1">\n  <b>t</b>\n  <c/>\n</a>');
    assert.equal(await mostrar('<a><b></a>', 'dados.xml'), '<a><b></a>');
    // The prolog is kept as written: a stylesheet instruction is no declaration, and the DTD stays.
    assert.equal(await mostrar('<?xml-stylesheet href="a.xsl"?><!DOCTYPE r SYSTEM "r.dtd"><r/>', 'dados.xml'),
        '<?xml-stylesheet href="a.xsl"?>\n<!DOCTYPE r SYSTEM "r.dtd">\n<r/>');
    // Without a known extension, the content decides.
    assert.equal(await mostrar('[1]', 'Texto colado'), '[\n  1\n]');
    assert.equal(await mostrar('<r/>', ''), '<r/>');
    assert.equal(await aba.evaluate(() => {
        renderContent('**forte**', '');
        return document.querySelector('#content strong')?.textContent;
    }), 'forte');
});

test('aplicarIdioma puts the texts that AplicarIdiomaPreviewAsync sends into the page', async () => {
    const chaves = await chavesDosTextosDaPrevia();
    const textos = Object.fromEntries(chaves.map((chave) => [chave, `«${chave}»`]));
    textos.solteTexto = 'linha 1\nlinha 2';
    const aba = await abrir();
    const pagina = await aba.evaluate((t) => {
        renderContent('```\nx\n```', 'a.md');
        window.aplicarIdioma(t);
        const texto = (seletor) => document.querySelector(seletor).textContent;
        return {
            lang: document.documentElement.lang,
            titulo: document.title,
            tag: texto('.topbar .tag'),
            tema: texto('#themeBtn'),
            temaDica: document.getElementById('themeBtn').title,
            imprimir: texto('#printBtn'),
            copiar: texto('#copyBtn'),
            iconeCopiar: document.querySelector('#copyBtn #copyIcon') !== null,
            novo: texto('#newBtn'),
            solteTitulo: texto('#dropzone h1'),
            solteTexto: document.querySelector('#dropzone p').innerHTML,
            escolher: texto('#browseBtn'),
            colar: texto('#dropzone .or-paste'),
            rodape: texto('#paperWrap .footnote'),
            solteAqui: texto('.drag-overlay-box'),
            copiarCodigo: texto('.code-copy'),
        };
    }, textos);
    assert.deepEqual(pagina, {
        lang: '«lang»', titulo: '«titulo»', tag: '«tag»', tema: '«tema»', temaDica: '«temaDica»',
        imprimir: '«imprimir»', copiar: pagina.copiar, iconeCopiar: true, novo: '«novo»',
        solteTitulo: '«solteTitulo»', solteTexto: 'linha 1<br>linha 2', escolher: '«escolher»',
        colar: '«colar»', rodape: '«rodape»', solteAqui: '«solteAqui»', copiarCodigo: '«copiarCodigo»',
    });
    assert.ok(pagina.copiar.endsWith(' «copiar»'));
    assert.ok(chaves.includes('codigoCopiado'));
});

test('paste, a link, a chosen or dropped file, New and the theme button reach the page and the window', async () => {
    const aba = await abrir();
    await aba.evaluate(() => {
        const dados = new DataTransfer();
        dados.setData('text/plain', 'colado [outro](outro.md)');
        document.dispatchEvent(new ClipboardEvent('paste', { clipboardData: dados, bubbles: true }));
    });
    assert.equal(await aba.textContent('#content p'), 'colado outro');
    await aba.click('#content a');
    await aba.click('#themeBtn');
    // A file chosen with the browse button goes to the window, which shows it if it accepts it.
    await aba.setInputFiles('#fileInput', { name: 'dados.json', mimeType: 'application/json', buffer: Buffer.from('{"a":1}') });
    await aba.waitForFunction(() => window.mensagens.includes('arquivoSolto'));
    assert.equal(await aba.textContent('#content p'), 'colado outro');
    assert.equal(await aba.textContent('#docName'), '');
    // A file dropped on the page is rendered; the window opens it through its own Drop handler.
    await aba.evaluate(() => {
        const dados = new DataTransfer();
        dados.items.add(new File(['# Solto'], 'solto.md'));
        window.dispatchEvent(new DragEvent('drop', { dataTransfer: dados, cancelable: true }));
    });
    await aba.waitForFunction(() => document.querySelector('#content h1')?.textContent === 'Solto');
    await aba.click('#newBtn');
    await aba.waitForFunction(() => window.mensagens.includes('tema:dark'));
    const mensagens = await aba.evaluate(() => window.mensagens);
    assert.deepEqual(mensagens, ['tema:light', 'textoColado:colado [outro](outro.md)', 'abrirLink:outro.md', 'tema:dark', 'arquivoSolto', 'novo']);
    assert.equal(await aba.isVisible('#dropzone'), true);
    assert.equal(await aba.textContent('#content'), '');
});
