/*
 * The editor page as the window drives it: "pronto" once Monaco is up, the text and version that
 * obterConteudo gives back, the modified state that edits post and that marcarSalvo and
 * desfazerAlteracoes clear, and the keys that post salvar and navegar messages.
 */
import { after, before, test } from 'node:test';
import assert from 'node:assert/strict';
import { abrirPagina, iniciarNavegador } from './navegador.mjs';

let navegador;

before(async () => {
    navegador = await iniciarNavegador();
});

after(() => navegador.fechar());

async function abrirEditor() {
    const aba = await abrirPagina(navegador.contexto, 'editor.html');
    await aba.waitForFunction(() => window.mensagens.includes('pronto'), null, { timeout: 30000 });
    return aba;
}

const ultimoEstado = (aba) => aba.evaluate(() =>
    JSON.parse(window.mensagens.filter((m) => m.startsWith('alterado:')).at(-1).slice('alterado:'.length)));

test('carregar then obterConteudo gives the text back, with no change posted', async () => {
    const aba = await abrirEditor();
    const estado = await aba.evaluate(() => carregar('# Olá\n', 'markdown'));
    assert.deepEqual(estado, { modificado: false, vazio: false });
    assert.equal((await aba.evaluate(() => obterConteudo())).texto, '# Olá\n');
    assert.deepEqual(await aba.evaluate(() => window.mensagens), ['pronto']);
    // The undo history starts over: Ctrl+Z cannot bring back the text from before carregar.
    await aba.evaluate(() => carregar('', 'json'));
    await aba.click('.monaco-editor .view-lines');
    await aba.keyboard.press('Control+z');
    assert.deepEqual(await aba.evaluate(() => [obterConteudo().texto, estado()]), ['', { modificado: false, vazio: true }]);
});

test('typing posts the modified state; marcarSalvo clears it only up to the saved version', async () => {
    const aba = await abrirEditor();
    await aba.evaluate(() => carregar('abc', 'markdown'));
    await aba.click('.monaco-editor .view-lines');
    await aba.keyboard.press('End');
    await aba.keyboard.type('d');
    assert.deepEqual(await ultimoEstado(aba), { modificado: true, vazio: false });

    const { texto, versao } = await aba.evaluate(() => obterConteudo());
    assert.equal(texto, 'abcd');
    await aba.keyboard.type('e');
    assert.equal((await aba.evaluate((v) => marcarSalvo(v), versao)).modificado, true);
    const atual = await aba.evaluate(() => obterConteudo().versao);
    assert.deepEqual(await aba.evaluate((v) => marcarSalvo(v), atual), { modificado: false, vazio: false });
});

test('undo back to the saved text, or desfazerAlteracoes, clears the modified state', async () => {
    const aba = await abrirEditor();
    await aba.evaluate(() => carregar('salvo', 'plaintext'));
    await aba.click('.monaco-editor .view-lines');
    await aba.keyboard.type('xyz');
    assert.equal((await ultimoEstado(aba)).modificado, true);
    await aba.keyboard.press('Control+z');
    assert.equal((await ultimoEstado(aba)).modificado, false);
    await aba.keyboard.type('xyz');
    assert.deepEqual(await aba.evaluate(() => desfazerAlteracoes('salvo')), { modificado: false, vazio: false });
    assert.equal((await aba.evaluate(() => obterConteudo())).texto, 'salvo');
});

test('Ctrl+S posts salvar and Alt+Left navegar:voltar', async () => {
    const aba = await abrirEditor();
    await aba.click('.monaco-editor .view-lines');
    await aba.keyboard.press('Control+s');
    await aba.keyboard.press('Alt+ArrowLeft');
    await aba.keyboard.press('Alt+ArrowRight');
    assert.deepEqual(await aba.evaluate(() => window.mensagens), ['pronto', 'salvar', 'navegar:voltar', 'navegar:avancar']);
});
