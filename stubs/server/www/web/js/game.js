localStorage.setItem('wly.diag', 'game.js nạp lúc ' + new Date().toISOString());
